/*
 * Runs a worker's session over two streams using two threads. The input thread reads parent
 * messages: it stores the configuration, queues jobs, and routes cancels to per-job token sources.
 * The main thread waits for the configuration, sends a Hello, then takes jobs one at a time and
 * sends a response for each. The two threads share the job queue, the cancellation map and two
 * events. When input ends, the queue is completed, every job is cancelled, and the process is
 * given a short grace before being forced to exit.
 */
using System.Collections.Concurrent;
using System.Linq;
using SelsaRel.Workers.Protocol;

namespace SelsaRel.Workers.Host;

/// <summary>
/// The worker child process's whole life over one OWNED pipe: read the handshake, configure itself, then loop
/// taking jobs and answering them until the pipe closes. Stateless above that contract — a crashed predecessor
/// leaves nothing a fresh worker can't reconstruct.
/// </summary>
internal sealed class WorkerHostSession
{
    /// <summary>Caps how many cancels for jobs not seen yet are remembered, so a misbehaving parent can't
    /// grow that set without bound.</summary>
    private const int MaxEarlyCancels = 256;

    private readonly Stream _input;
    // Every send is one whole message written under one lock.
    private readonly Lock _outputLock = new();
    private readonly Stream _output;
    /// <summary>
    /// Filled by the input thread and drained by Run. CompleteAdding, called from either side,
    /// marks the end of work.
    /// </summary>
    private readonly BlockingCollection<JobRequest> _jobs = new();
    /// <summary>
    /// Maps a job id to its cancel source and is shared by both threads. ReadInput registers and
    /// cancels entries; Execute removes an entry once its job ends.
    /// </summary>
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _cancellations = new();

    // The configuration is written on the reader thread BEFORE this signal and read by Run only AFTER
    // observing it.
    private readonly ManualResetEventSlim _configured = new();

    /// <summary>
    /// Set by Run on every exit path. ReadInput waits on it during the exit grace.
    /// </summary>
    private readonly ManualResetEventSlim _finished = new();

    /// <summary>How long a pipe close gets to unwind a stuck operation before the host takes the process
    /// down.</summary>
    private static readonly TimeSpan ExitGrace = TimeSpan.FromSeconds(2);

    /// <summary>How often an idle worker wakes to check how long its cached files have gone untouched.</summary>
    private static readonly TimeSpan IdleCheckInterval = TimeSpan.FromSeconds(5);

    /// <summary>How long a cached OCR source survives without a job using it.</summary>
    private static readonly TimeSpan SourceIdleTimeout = TimeSpan.FromSeconds(60);

    // 0 unless the parent broke the protocol — the one failure with no response to report it, which the
    // exit code then states instead.
    private volatile int _exitCode;
    /// <summary>
    /// Null until a Configure message arrives, and still null if the pipe closes without one.
    /// </summary>
    private ConfigureMessage? _configuration;

    public WorkerHostSession(Stream input, Stream output)
    {
        _input = input;
        _output = output;
    }

    /// <summary>Runs jobs until the session ends, returning this process's exit code.</summary>
    public int Run()
    {
        // A background thread, so it never holds the process open once Run returns.
        var reader = new Thread(ReadInput) { IsBackground = true, Name = "SelsaRel worker input" };
        reader.Start();

        try
        {
            // Blocks, with no timeout, until the reader either stores a configuration or finishes.
            _configured.Wait();
            var configuration = Volatile.Read(ref _configuration);
            // Null means the pipe closed before any Configure arrived. The exit code is then 0, or
            // 90 if the reader hit a protocol violation.
            if (configuration is null)
                return _exitCode;

            using var runner = new WorkerJobRunner(configuration);
            // The Hello carrying the runner's probe result is the first message the parent
            // receives.
            if (!Send(new WorkerMessage { Hello = runner.Probe() }))
                return _exitCode;

            // Take-with-timeout instead of blocking Take: an idle worker still wakes to check how long
            // its cached files have gone untouched. TryTake reports "empty" immediately once adding
            // completes, so our own end exits without waiting out a final timeout.
            while (!_jobs.IsCompleted)
            {
                // Each 5 s stretch with an empty queue hands the 60 s idle limit to
                // CloseIdleSources.
                if (_jobs.TryTake(out var job, IdleCheckInterval))
                {
                    // Send() closes the queue itself on a dead pipe — this thread stops taking work.
                    if (!Execute(runner, job))
                        break;
                }
                else
                    runner.CloseIdleSources(SourceIdleTimeout);
            }

            return _exitCode;
        }
        finally
        {
            // Lets the pipe-closed exit grace in ReadInput know the work already unwound on its own.
            _finished.Set();
        }
    }

    /// <summary>
    /// Runs one job and sends its response, converting a catchable failure into an Error response. A hard
    /// crash — the native kind the pipeline exists to survive — kills the process without a response, which
    /// the parent observes as a broken pipe. Returns <see langword="false"/> only if the response itself
    /// cannot be sent.
    /// </summary>
    private bool Execute(WorkerJobRunner runner, JobRequest job)
    {
        // Normally returns the source ReadInput registered before queuing the job. That way a
        // Cancel that arrived earlier already shows on the token.
        var cancellation = _cancellations.GetOrAdd(job.Id, _ => new CancellationTokenSource());

        JobResponse response;
        try
        {
            response = runner.Run(job, cancellation.Token);
        }
        catch (OutOfMemoryException oom)
        {
            // This one guarantees nothing: a small allocation from the error path is enough to turn the
            // report into a second crash. The exit code is the fallback that survives when this can't.
            Console.Error.WriteLine($"SelsaRel worker: out of memory in {job.Kind} job {job.Id}: {oom.Message}");
            // Exits directly from here with code 91. No response is sent, so the parent sees the
            // pipe break.
            Environment.Exit(91);
            return false;
        }
        catch (Exception failure)
        {
            // Any other failure, including a cancellation, becomes an Error response carrying this
            // process id, and the worker keeps taking jobs.
            response = new JobResponse
            {
                Id = job.Id,
                ProcessId = Environment.ProcessId,
                Error = JobErrors.Describe(failure),
            };
        }
        finally
        {
            // Removed whether the job succeeded or failed. A Cancel arriving after this finds no
            // entry and is kept as an early cancel.
            _cancellations.TryRemove(job.Id, out _);
        }

        // The runner's per-job cleanup runs only once the response has been sent.
        var sent = Send(new WorkerMessage { Response = response });
        // Runs even when the send failed; the false result then ends Run's loop.
        runner.AfterJob();
        return sent;
    }

    /// <summary>Frames and writes one message under the output lock. Returns <see langword="false"/> once the
    /// pipe is gone.</summary>
    private bool Send(WorkerMessage message)
    {
        try
        {
            // Writing each whole frame under the lock keeps two senders from interleaving bytes on
            // the pipe.
            lock (_outputLock)
                Framing.Write(_output, message, ProtocolJson.Default.WorkerMessage);

            return true;
        }
        catch (Exception failure) when (failure is IOException or ObjectDisposedException)
        {
            // After this, ReadInput's next Add throws InvalidOperationException, which its handler
            // treats as a close.
            _jobs.CompleteAdding();   // nothing can be delivered; stop taking work
            return false;
        }
    }

    /// <summary>Reads parent messages until the pipe closes: job requests queue up, cancels are applied.</summary>
    private void ReadInput()
    {
        // Cancels for jobs not seen yet — used on this thread only. Bounded: every stale Cancel would
        // otherwise accumulate here for the rest of the process's life.
        var unknownCancels = new HashSet<long>();

        try
        {
            while (true)
            {
                var message = Framing.Read(_input, ProtocolJson.Default.ParentMessage);
                if (message is null)
                    break;   // parent closed the pipe

                // A message carrying none of the three parts matches no case and is ignored.
                switch (message)
                {
                    case { Configure: { } configure }:
                        // Written before the signal — Run reads it after observing it.
                        Volatile.Write(ref _configuration, configure);
                        _configured.Set();
                        break;

                    case { Job: { } job }:
                        // The source is registered before the job is queued, so both Execute and
                        // any later Cancel find it.
                        var cancellation = new CancellationTokenSource();
                        // A Cancel that arrived before its job makes the new source start out
                        // already cancelled.
                        if (unknownCancels.Remove(job.Id))
                            cancellation.Cancel();
                        _cancellations[job.Id] = cancellation;
                        _jobs.Add(job);
                        break;

                    case { Cancel: { } id }:
                        // A Cancel for a queued or running job goes straight to its token. For an
                        // unknown id it is kept until that job arrives.
                        if (_cancellations.TryGetValue(id, out var active))
                            TryCancel(active);
                        else
                        {
                            // At 256 remembered ids, the smallest is evicted first. For example,
                            // with ids 10 through 265 held, a cancel for 300 drops 10.
                            if (unknownCancels.Count >= MaxEarlyCancels)
                                unknownCancels.Remove(unknownCancels.Min());
                            unknownCancels.Add(id);
                        }

                        break;
                }
            }
        }
        catch (ProtocolException failure)
        {
            // A violated contract means every frame that follows could desync too — exit, and the parent
            // recovers the unfinished group on a fresh worker.
            Console.Error.WriteLine("SelsaRel worker: " + failure.Message);
            // Read when Run returns and by the grace exit below.
            _exitCode = 90;
        }
        catch (Exception failure) when (failure is IOException or ObjectDisposedException or
                                            InvalidOperationException)
        {
            // Pipe read error — treated as the close it effectively is.
        }

        // Ends the queue so Run stops once the queue is empty. Then every registered job is
        // cancelled so running work can unwind.
        _jobs.CompleteAdding();
        foreach (var cancellation in _cancellations.Values)
            TryCancel(cancellation);

        // Releases Run if the pipe closed before any configuration arrived.
        _configured.Set();

        // The pipe is gone. A stuck native slot could otherwise keep this process alive forever, so a
        // worker whose work hasn't unwound within the grace exits.
        if (!_finished.Wait(ExitGrace))
            Environment.Exit(_exitCode);
    }

    private static void TryCancel(CancellationTokenSource cancellation)
    {
        try { cancellation.Cancel(); }
        catch (ObjectDisposedException) { /* job finished and cleaned up */ }
    }
}
