/*
 * Runs a 500 ms counting worker for about 2.2 seconds with console logging, then disposes it and
 * flushes the log.
 */
#:package Serilog.Sinks.Console@6.1.1
#:project ../src/Workers.csproj
using Serilog;
using Workers;

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
var worker = new CountingWorker();
worker.Start();
Thread.Sleep(2200);
worker.Dispose();
Log.CloseAndFlush();

class CountingWorker : BaseWorker
{
    private int _ticks;

    public CountingWorker() : base("counter", TimeSpan.FromMilliseconds(500))
    {
    }

    public override void Elapsed()
    {
        // Counting comes before the check, so tick 2 throws before it logs anything.
        if (++_ticks == 2)
        {
            throw new InvalidOperationException("tick 2 failed");
        }
        Log.Information("Tick {Tick}", _ticks);
    }
}
