using Serilog;
using System;
using System.Timers;

namespace Workers
{
    public abstract class BaseWorker : IDisposable
    {
        private readonly Timer Timer;
        private bool _isParallelLocked;
        private bool _isDisposed;

        public string Name { get; private set; }
        public bool Enabled => Timer?.Enabled ?? false;
        public double Interval => Timer?.Interval ?? 0;
        public bool IsParallel { get; set; }

        protected BaseWorker(string name, TimeSpan interval, bool isRunOnInitialization = false)
        {
            Name = name;
            _isParallelLocked = false;
            IsParallel = false;

            Timer = new Timer
            {
                Interval = interval.TotalMilliseconds
            };
            Timer.Elapsed += TimerElapsed;

            if (isRunOnInitialization)
            {
                Start();
            }
        }

        public void Start()
        {
            if (Timer != null && !Enabled)
            {
                Timer.Start();
                Log.Information("Worker started\n  Name: '{Name}'\n  Interval: {Interval} ms", Name, Interval);
            }
        }

        public void Stop()
        {
            if (Timer != null && Enabled)
            {
                Timer.Stop();
                Log.Information("Worker '{Name}' stoped", Name);
            }
        }

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (System.Threading.Interlocked.CompareExchange(ref _isParallelLocked, !IsParallel, false)) { return; }

                Elapsed();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Worker '{Name}' return exception:", Name);
            }
            _isParallelLocked = false;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                if (Timer != null)
                {
                    Stop();

                    Timer.Elapsed -= TimerElapsed;

                    Timer.Close();
                    Timer.Dispose();
                }
            }

            _isDisposed = true;
        }

        ~BaseWorker()
        {
            Dispose(false);
        }

        #endregion

        public abstract void Elapsed();
    }
}
