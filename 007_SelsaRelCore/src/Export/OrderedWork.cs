/*
 * Runs each item of a sequence through a body on the calling thread plus up to parallelism minus
 * one background threads. Items are handed out one at a time under a single lock, and each gets a
 * rising sequence number. Workers keep taking items until the source ends, the token is cancelled,
 * or any item fails. The earliest failing item by sequence, not by time, is returned as a
 * WorkFailure, while a fault raised by the enumerator itself is rethrown once every thread has
 * been joined.
 */
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace SelsaRel.Core.Export;

using System.Collections.Concurrent;

using System.Threading;

/// <summary>
/// Runs independent items on a bounded worker set while admitting them in enumeration order.
/// The export's page work (OCR in particular) shares the Pdfium engine lock, so running one item at
/// a time left the remaining cores idle; this is the admission control that parallelizes it without
/// ever losing that order (see ADR-0071, extending ADR-0070). The first failure in sequence order is
/// the returned one, and a failing item stops the rest from starting. The source is enumerated lazily
/// behind one lock, so an engine failure part-way through the enumeration still aborts it as before.
/// </summary>
internal static class OrderedWork
{
    /// <param name="items">The work, in the order the failure precedence is defined by.</param>
    /// <param name="parallelism">Total workers, including the calling thread.</param>
    /// <param name="body">
    /// A thrown <see cref="OperationCanceledException"/> while <paramref name="cancellationToken"/> is
    /// cancelled stops the run without becoming its failure; the export rechecks the token afterwards
    /// and maps the run to one cancelled result. A thrown exception while the token is not cancelled
    /// stops in-flight work at its next observation, but <b>not</b> a blocked call into the engine:
    /// while the shared engine lock is held (a pdfium extraction or load) that
    /// task cannot be interrupted from here, and no task is force-ended (ADR-0062/0063 bound the wait
    /// instead). Such an item can outlast this run, finish unobserved after the rethrow, and its engine
    /// work then proceeds ungoverned against the shared lock - a sibling export blocks on that lock
    /// through Stop (for the duration of the engine call) until it ends (ADR-0070 Negative).
    /// </param>
    public static WorkFailure<T>? Run<T>(
        IEnumerable<T> items, int parallelism, Action<T> body, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(body);

        // The run, and with it the enumerator, is disposed only when Run exits, after every worker
        // has been joined, so no thread can still call MoveNext on a disposed enumerator.
        using var run = new RunState<T>(items.GetEnumerator(), body, cancellationToken);
        // For example, parallelism 4 gives three helper threads, and parallelism 0 or negative
        // gives none, so the calling thread works alone; with a known count of 2 the helpers drop
        // to one, and with an empty list to none.
        int helpers = Math.Max(1, parallelism) - 1;
        // A worker past the last item takes nothing; do not start one.
        if (items.TryGetNonEnumeratedCount(out int count))
            helpers = Math.Min(helpers, Math.Max(0, count - 1));

        var threads = new List<Thread>(helpers);
        try
        {
            for (int i = 0; i < helpers; i++)
            {
                // Helpers are background threads, but the finally below still joins each one
                // before Run returns.
                var thread = new Thread(run.Work) { IsBackground = true, Name = "SelsaRel export" };
                thread.Start();
                threads.Add(thread);
            }
            // Work catches the body's exceptions itself, so this returns once the source is
            // exhausted, a failure has stopped the run, or the token is cancelled.
            run.Work(); // the calling thread is a worker too
        }
        finally
        {
            // Threads that managed to start must be joined even if Start() itself threw on a later
            // one, or the export's shared work would keep running after it reported a failure.
            run.Stop();
            foreach (var thread in threads)
                thread.Join();
        }

        // The checks run in a fixed order: an enumerator fault outranks cancellation, and
        // cancellation outranks a returned item failure.
        run.ThrowIfSequenceFailed();
        cancellationToken.ThrowIfCancellationRequested();
        // Null means no item threw anything except an observed cancellation.
        return run.Failure;
    }

    /// <summary>
    /// Shared by all workers; every mutable field below is read and written only under _gate,
    /// except Failure and _sequenceError, which are read after all threads have been joined.
    /// </summary>
    private sealed class RunState<T> : IDisposable
    {
        private readonly IEnumerator<T> _source;
        private readonly Action<T> _body;
        private readonly CancellationToken _cancellationToken;
        private readonly object _gate = new();

        /// <summary>
        /// Sequence numbers follow MoveNext order, so the first enumerated item gets 0 whichever
        /// thread takes it.
        /// </summary>
        private long _next;
        /// <summary>
        /// Once set it is never cleared, so every later TryTake returns false.
        /// </summary>
        private bool _stopped;
        private ExceptionDispatchInfo? _sequenceError;

        public RunState(IEnumerator<T> source, Action<T> body, CancellationToken cancellationToken)
        {
            _source = source;
            _body = body;
            _cancellationToken = cancellationToken;
        }

        public WorkFailure<T>? Failure { get; private set; }

        public void Work()
        {
            while (TryTake(out var item, out long sequence))
            {
                try
                {
                    // The body runs outside the lock, so items run concurrently and only taking
                    // them is serialized.
                    _body(item);
                }
                catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
                {
                    // The cancelled run rethrows and becomes one cancelled result; a cancellation
                    // that this item merely happened to observe is not an export failure.
                    Stop();
                }
                catch (Exception error)
                {
                    // Items already in flight still finish after a failure. If item 5 fails first
                    // and item 2 fails afterwards, the comparison replaces the recorded failure
                    // with item 2's.
                    lock (_gate)
                    {
                        _stopped = true;
                        // Report the failure of the earliest item, not the first to happen to
                        // finish, so the diagnostics do not depend on thread scheduling.
                        if (Failure is null || sequence < Failure.Value.Sequence)
                            Failure = new WorkFailure<T>(item, sequence, error);
                    }
                }
            }
        }

        public void Stop()
        {
            // Only new takes are prevented; bodies already running are not interrupted.
            lock (_gate) _stopped = true;
        }

        /// <summary>
        /// ExceptionDispatchInfo rethrows the captured exception with its original stack trace.
        /// </summary>
        public void ThrowIfSequenceFailed() => _sequenceError?.Throw();

        public void Dispose() => _source.Dispose();

        private bool TryTake(out T? item, out long sequence)
        {
            lock (_gate)
            {
                item = default;
                sequence = -1;

                // Checked before advancing, so no new item is pulled from the source after
                // cancellation.
                if (_stopped || _cancellationToken.IsCancellationRequested)
                {
                    _stopped = true;
                    return false;
                }

                try
                {
                    // IEnumerator is not thread-safe, so MoveNext and Current are used only inside
                    // this lock, and any work a lazy source does per item is serialized here.
                    if (!_source.MoveNext())
                    {
                        _stopped = true;
                        return false;
                    }
                }
                catch (Exception error)
                {
                    // An item's own failure is the export's result, not a failure of producing the
                    // sequence: another worker may still be in the middle of its own OCR call, and
                    // rethrowing into that catch would discard its handle (ADR-0062). Producing the
                    // items is different - it is the engine's own work, so the same engine fault the
                    // sequential export would have met is surfaced on the calling thread once every
                    // worker has stopped, exactly as the parallel PDF writer surfaces its own.
                    _sequenceError ??= ExceptionDispatchInfo.Capture(error);
                    _stopped = true;
                    return false;
                }
                // Read in the same lock as MoveNext, so another worker cannot advance the
                // enumerator in between.
                item = _source.Current;
                sequence = _next++;
                return true;
            }
        }
    }
}

/// <summary>
/// The failing item, its sequence number and the exception it threw.
/// </summary>
internal readonly record struct WorkFailure<T>(T? Item, long Sequence, Exception Error);
