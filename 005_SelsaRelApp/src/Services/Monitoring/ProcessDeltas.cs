/*
 * Turns readings of lifetime process counters into per-interval usage. Observe keeps each call's
 * readings keyed by process id and measures CPU time and bytes written against the previous
 * call's. It sums memory as it stands. Reset forgets the previous readings. A call with baseline
 * set primes the comparison and reports only memory, so growth from before that call is never
 * counted as interval usage.
 */
namespace SelsaRel.App.Services.Monitoring;

/// <summary>
/// Measures a set of processes against what was read of the same processes
/// before. One reading is a total accumulated over everything each process
/// has ever done, so only the difference between two readings says how busy
/// the processes were in between.
/// </summary>
/// <remarks>
/// Identity is the process id. Not safe to share between threads.
/// </remarks>
public sealed class ProcessDeltas
{
    /// <summary>
    /// _previous holds the last call's readings by id. _spare is a buffer that swaps roles with it
    /// in each Observe.
    /// </summary>
    private Dictionary<int, ProcessReading> _previous = [];
    private Dictionary<int, ProcessReading> _spare = [];

    /// <summary>
    /// Clears what has been read, so that the next measurement has nothing to
    /// compare against.
    /// </summary>
    public void Reset() => _previous.Clear();

    /// <summary>
    /// The interval's growth measured against the previous reading, summed over
    /// the given processes. A figure is null when no process reported it. With
    /// <paramref name="baseline"/> set only memory is reported, and the reading
    /// is kept as the one the next call is measured from.
    /// </summary>
    /// <remarks>
    /// Memory is summed over the current set rather than deltaed, because it is
    /// a level rather than a running total. A process id seen twice in one
    /// reading counts once.
    /// </remarks>
    public SelsarelUsage Observe(IEnumerable<ProcessReading> current, bool baseline)
    {
        ArgumentNullException.ThrowIfNull(current);

        // Fill the buffer that is not being compared against, then rotate it in,
        // so that two dictionaries are reused rather than one allocated per call.
        var next = _spare;
        next.Clear();

        long cpuTicks = 0, writeBytes = 0, privateBytes = 0;
        var anyCpu = false;
        var anyWrite = false;
        var anyPrivate = false;

        foreach (var reading in current)
        {
            // TryAdd keeps the first reading for an id, so a repeated id is skipped before any of
            // its figures are added.
            if (!next.TryAdd(reading.ProcessId, reading))
            {
                continue;
            }

            if (reading.PrivateBytes is { } memory)
            {
                privateBytes += Math.Max(0, memory);
                anyPrivate = true;
            }

            if (baseline)
            {
                continue;
            }

            // When the id is unknown, previous is the default struct, whose figures are null.
            // Growth ignores them because known is false.
            var known = _previous.TryGetValue(reading.ProcessId, out var previous);

            if (reading.CpuTime is { } cpu)
            {
                // Example: previous 400 ticks and now 1,000 adds 600. A process under the same id
                // that reports 150 after reporting 400 adds 150.
                cpuTicks += Growth(cpu.Ticks, known, previous.CpuTime?.Ticks);
                anyCpu = true;
            }

            if (reading.WriteBytes is { } written)
            {
                writeBytes += Growth(written, known, previous.WriteBytes);
                anyWrite = true;
            }
        }

        // Rotate: this reading becomes what the next is measured from, and the
        // buffer it replaces becomes the one the next call fills.
        _spare = _previous;
        _previous = next;

        // A sum of zero is still reported when some process gave the figure, so zero usage and no
        // data stay distinct.
        return new SelsarelUsage(
            cpuTicks is 0 && !anyCpu ? null : TimeSpan.FromTicks(cpuTicks),
            privateBytes is 0 && !anyPrivate ? null : privateBytes,
            writeBytes is 0 && !anyWrite ? null : writeBytes);
    }

    /// <summary>
    /// How much a running total grew since the previous reading. A process not
    /// seen before counts in full, one whose previous figure is missing counts
    /// nothing, and a total that fell is taken to have restarted from zero.
    /// </summary>
    private static long Growth(long now, bool known, long? before) =>
        !known ? Math.Max(0, now)
        : before is not { } start ? 0
        : Math.Max(0, now >= start ? now - start : now);
}
