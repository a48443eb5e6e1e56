/*
 * These tests drive the worker base class through a subclass that counts its runs, can sleep to
 * make runs overlap and can throw on its first run. The test class is also a Serilog sink, so log
 * events from a test collect in a queue for the assertions to check.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Workers;
using Xunit;

public class BaseWorkerTests : ILogEventSink
{
    private readonly ConcurrentQueue<LogEvent> _events = new();

    public BaseWorkerTests()
    {
        // Lets the thread pool start up to eight threads at once without its gradual ramp-up, so
        // timing-based waits stay short.
        ThreadPool.SetMinThreads(8, 8);
        // xUnit builds a new instance for each test, so each test gets an empty queue.
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(this).CreateLogger();
    }

    public void Emit(LogEvent logEvent) => _events.Enqueue(logEvent);

    private static void WaitFor(TestWorker worker, int count) =>
        Assert.True(SpinWait.SpinUntil(() => worker.Count >= count, TimeSpan.FromSeconds(10)));

    [Fact]
    public void StartRunsElapsedEveryInterval()
    {
        using var worker = new TestWorker();
        worker.Start();
        Assert.True(worker.Enabled);
        Assert.Equal(20, worker.Interval);
        WaitFor(worker, 3);
        // Passing true makes the worker run without any call to Start.
        using var onInit = new TestWorker(true);
        WaitFor(onInit, 1);
    }

    [Fact]
    public void StopHaltsTicksAndRepeatsDoNothing()
    {
        using var worker = new TestWorker(true);
        worker.Start();
        WaitFor(worker, 1);
        worker.Stop();
        worker.Stop();
        Assert.False(worker.Enabled);
        AssertNoMoreTicks(worker);
        // Two information events are expected even though Stop was called twice.
        Assert.Equal(2, _events.Count(e => e.Level == LogEventLevel.Information));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RunsOverlapOnlyWhenParallel(bool parallel)
    {
        using var worker = new TestWorker { Sleep = 100, IsParallel = parallel };
        worker.Start();
        // A 100 ms run on a 20 ms interval gives runs the chance to overlap when parallel.
        Assert.Equal(parallel, SpinWait.SpinUntil(() => worker.Overlapped, parallel ? 10000 : 1000));
    }

    [Fact]
    public void FaultIsLoggedWithNameAndWorkerGoesOn()
    {
        using var worker = new TestWorker(true) { Throw = true };
        WaitFor(worker, 3);
        // Only the first run throws, and reaching three runs shows that ticks go on after the
        // fault.
        var error = Assert.Single(_events, e => e.Level == LogEventLevel.Error);
        Assert.IsType<InvalidOperationException>(error.Exception);
        // Serilog renders a scalar string property with its quotes.
        Assert.Equal("\"test\"", error.Properties["Name"].ToString());
    }

    [Fact]
    public void DisposeStopsTicksAndRepeatsSafely()
    {
        var worker = new TestWorker(true);
        WaitFor(worker, 1);
        worker.Dispose();
        worker.Dispose();
        AssertNoMoreTicks(worker);
    }

    private static void AssertNoMoreTicks(TestWorker worker)
    {
        // The first sleep lets any run still in progress finish before the count is read.
        Thread.Sleep(100);
        var count = worker.Count;
        Thread.Sleep(200);
        Assert.Equal(count, worker.Count);
    }

    private class TestWorker(bool run = false) : BaseWorker("test", TimeSpan.FromMilliseconds(20), run)
    {
        private int _running;
        public int Count, Sleep;
        public bool Throw, Overlapped;

        public override void Elapsed()
        {
            Overlapped |= Interlocked.Increment(ref _running) > 1;
            Thread.Sleep(Sleep);
            Interlocked.Decrement(ref _running);
            // Count rises after the sleep, so the run that throws is still counted.
            if (Interlocked.Increment(ref Count) == 1 && Throw) { throw new InvalidOperationException(); }
        }
    }
}
