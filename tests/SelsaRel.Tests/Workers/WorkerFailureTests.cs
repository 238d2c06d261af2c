/*
 * Workers 2: crashes, hangs and cancels of real worker processes, driven by the worker's test-hook
 * directives at the end of a source path, and the failure log that records them.
 */
using System.Diagnostics;
using SelsaRel.Workers;
using SelsaRel.Workers.Pool;

namespace SelsaRel.Tests.Workers;

/// <summary>
/// Each test gets its own folder holding a PDF whose text is "Worker test"; the pool is created
/// over that folder and writes its failure log under logs in it.
/// </summary>
public sealed class WorkerFailureTests : IDisposable
{
    private readonly string _source;
    private readonly string _folder;

    public WorkerFailureTests() => _source = WorkerTestPool.NewPdf(out _folder, "Worker test");

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task A_crash_is_retried_once_in_a_fresh_worker()
    {
        using var pool = WorkerTestPool.Create(_folder);
        // RunContinuationsAsynchronously keeps the pool's Retrying handler from running the test's
        // continuation inline.
        var retried = new TaskCompletionSource<WorkerFailure>(TaskCreationOptions.RunContinuationsAsynchronously);
        pool.Retrying += (_, failure) => retried.TrySetResult(failure);

        // The "#crashonce" directive makes the worker crash on the first attempt only, so the
        // retry in a new worker succeeds.
        var chars = await pool.CountTextLayerCharsAsync(1, _source + "#crashonce", 0, JobPriority.Export,
            CancellationToken.None).WaitAsync(WorkerTestPool.Bound);

        // The count leaves out the space, so "Worker test" gives 10.
        Assert.Equal("Workertest".Length, chars);
        Assert.Contains("crashed", (await retried.Task.WaitAsync(WorkerTestPool.Bound)).Reason);
        Assert.Equal(1, pool.Stats.Restarts);
    }

    [Fact]
    public async Task A_job_that_crashes_twice_fails_with_its_exit_and_is_logged()
    {
        using var pool = WorkerTestPool.Create(_folder);

        // "#crash" crashes on every attempt, so the one retry fails too and the job throws.
        var failure = (await Assert.ThrowsAsync<WorkerJobException>(() => pool.CountTextLayerCharsAsync(1,
            _source + "#crash", 0, JobPriority.Export, CancellationToken.None).WaitAsync(WorkerTestPool.Bound))).Failure;

        // 134 is 128 plus signal 6, SIGABRT, as the reason text spells out.
        Assert.Equal(134, failure.ExitCode);
        Assert.Contains("exit code 134: aborted (SIGABRT)", failure.Reason);
        Assert.Contains("failed the same way", failure.Reason);
        Assert.Contains("test hook: crash", failure.StderrTail);
        // The log holds one JSON record per line, and the record names the source path with its
        // directive.
        var log = await File.ReadAllLinesAsync(Path.Combine(_folder, "logs", "worker-failures.jsonl"));
        Assert.Contains(log, line => line.Contains("failed the same way") && line.Contains("#crash"));
    }

    [Fact]
    public async Task The_watchdog_stops_hung_export_and_stalled_background_jobs()
    {
        // A limit of 1 s, with two workers so that both hanging jobs run at the same time.
        using var pool = WorkerTestPool.Create(_folder, TimeSpan.FromSeconds(1), workers: 2);

        var export = pool.CountTextLayerCharsAsync(1, _source + "#hang", 0, JobPriority.Export, CancellationToken.None);
        var background = pool.CountTextLayerCharsAsync(2, _source + "#hang", 0, JobPriority.Background,
            CancellationToken.None);

        // Export jobs are stopped by total running time, and background jobs by going without
        // progress; the messages tell the two apart.
        var timedOut = await Assert.ThrowsAsync<WorkerJobException>(() => export.WaitAsync(WorkerTestPool.Bound));
        Assert.StartsWith("The job didn't finish within 1 s", timedOut.Message);
        var stalled = await Assert.ThrowsAsync<WorkerJobException>(() => background.WaitAsync(WorkerTestPool.Bound));
        Assert.StartsWith("The job made no progress for 1 s in the background", stalled.Message);
    }

    [Fact]
    public async Task The_watchdog_stops_a_background_job_that_spins()
    {
        // SpinningProbe reports twice the elapsed time as CPU time, so the 1 s CPU limit is passed
        // while the worker only sleeps.
        using var pool = WorkerTestPool.Create(_folder, TimeSpan.FromSeconds(1), probe: new SpinningProbe());

        var spinning = await Assert.ThrowsAsync<WorkerJobException>(() => pool.CountTextLayerCharsAsync(1,
            _source + "#sleep=30000", 0, JobPriority.Background, CancellationToken.None).WaitAsync(WorkerTestPool.Bound));
        Assert.StartsWith("The job used 1 s of CPU time without finishing", spinning.Message);
    }

    [Fact]
    public async Task A_cancelled_job_ends_cancelled_and_frees_its_worker()
    {
        using var pool = WorkerTestPool.Create(_folder);
        using var cancel = new CancellationTokenSource();
        // Asking for capabilities first starts a worker, so its process id can be taken before the
        // job runs.
        await pool.GetCapabilitiesAsync().WaitAsync(WorkerTestPool.Bound);
        var worker = Assert.Single(pool.WorkerProcessIds);

        var sleeping = pool.CountTextLayerCharsAsync(1, _source + "#sleep=30000", 0, JobPriority.Export, cancel.Token);
        var waited = Stopwatch.StartNew();
        // Polls until the job is busy in a worker, failing if the bound passes or the job ends
        // first.
        while (pool.Stats.BusyExport == 0)
        {
            Assert.True(waited.Elapsed < WorkerTestPool.Bound && !sleeping.IsCompleted);
            await Task.Delay(20);
        }
        cancel.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => sleeping.WaitAsync(WorkerTestPool.Bound));
        // Waits for the cancelled job to wind down in its worker before the worker is used again.
        Assert.True(pool.WaitForCancelledExportJobs(TimeSpan.FromSeconds(10)));
        Assert.Equal("Workertest".Length, await pool.CountTextLayerCharsAsync(1, _source, 0, JobPriority.Export,
            CancellationToken.None).WaitAsync(WorkerTestPool.Bound));
        // The same single process id shows that cancelling freed the worker without replacing it.
        Assert.Equal(worker, Assert.Single(pool.WorkerProcessIds));
    }

    /// <summary>Reports a worker using two cores' worth of CPU time all along.</summary>
    private sealed class SpinningProbe : IWorkerActivityProbe
    {
        private readonly Stopwatch _elapsed = Stopwatch.StartNew();

        /// <summary>
        /// The CPU time is twice the stopwatch's elapsed time; the second value is always 0.
        /// </summary>
        public ActivitySample? Sample(WorkerProcess process) => new(_elapsed.Elapsed * 2, 0);
    }
}
