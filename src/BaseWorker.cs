/*
 * Runs a subclass's Elapsed method periodically on a System.Timers.Timer and logs start, stop and
 * any exception Elapsed throws. The constructor builds the timer and can start it at once. Start
 * and Stop act only when the timer's state differs from the one requested. TimerElapsed stops
 * ticks from overlapping unless IsParallel is set, and Dispose unhooks and releases the timer
 * once.
 */
using Serilog;
using System;
using System.Timers;

namespace Workers
{
    public abstract class BaseWorker : IDisposable
    {
        private readonly Timer _timer;
        /// <summary>
        /// True while a non-parallel run is in progress; TimerElapsed reads and sets it atomically.
        /// </summary>
        private bool _isParallelLocked;
        private bool _isDisposed;

        public string Name { get; private set; }
        public bool Enabled => _timer?.Enabled ?? false;
        public double Interval => _timer?.Interval ?? 0;
        public bool IsParallel { get; set; }

        protected BaseWorker(string name, TimeSpan interval, bool isRunOnInitialization = false)
        {
            Name = name;
            _isParallelLocked = false;
            IsParallel = false;

            _timer = new Timer
            {
                Interval = interval.TotalMilliseconds
            };
            _timer.Elapsed += TimerElapsed;

            if (isRunOnInitialization)
            {
                Start();
            }
        }

        public void Start()
        {
            if (_timer != null && !Enabled)
            {
                _timer.Start();
                Log.Information("Worker started\n  Name: '{Name}'\n  Interval: {Interval} ms", Name, Interval);
            }
        }

        public void Stop()
        {
            if (_timer != null && Enabled)
            {
                _timer.Stop();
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
                // Sets the flag to !IsParallel only if it was false, and returns its old value.
                // With IsParallel false, a tick sets the flag to true and runs, and a tick that
                // overlaps it sees true and returns. With IsParallel true, the flag stays false,
                // so every tick runs.
                if (System.Threading.Interlocked.CompareExchange(ref _isParallelLocked, !IsParallel, false)) { return; }

                Elapsed();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Worker '{Name}' return exception:", Name);
            }
            // Reached after Elapsed returns or throws, so the flag is cleared for the next tick.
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
                if (_timer != null)
                {
                    Stop();

                    _timer.Elapsed -= TimerElapsed;

                    _timer.Close();
                    _timer.Dispose();
                }
            }

            _isDisposed = true;
        }

        ~BaseWorker()
        {
            // Passes false so the finalizer never touches the managed timer; it only marks the
            // worker as disposed.
            Dispose(false);
        }

        #endregion

        public abstract void Elapsed();
    }
}
