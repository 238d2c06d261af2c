/*
 * One of the pool's fixed worker places: its state, its current process, its running and pinned
 * jobs, and the timer the watchdog arms for the running job. The timer's state is the slot itself.
 */
namespace SelsaRel.Workers.Pool;

/// <summary>A pool slot. Every mutable member is guarded by the pool's lock.</summary>
internal sealed class WorkerSlot
{
    public WorkerSlot(int index, TimerCallback onTimer)
    {
        Index = index;
        Timer = new Timer(onTimer, this, Timeout.Infinite, Timeout.Infinite);
    }

    public int Index { get; }
    public Timer Timer { get; }
    public SlotState State { get; set; }
    public WorkerProcess? Process { get; set; }
    public PoolJob? Job { get; set; }

    /// <summary>A retry waiting for this slot's next worker.</summary>
    public PoolJob? Pinned { get; set; }

    /// <summary>Counts starts, so a launch that finishes after a newer start or a dispose is dropped.</summary>
    public int Generation { get; set; }

    /// <summary>How many processes this slot has launched.</summary>
    public int Launches { get; set; }

    /// <summary>The job the armed timer is for; 0 when disarmed.</summary>
    public long TimerJobId { get; set; }

    /// <summary>When the armed timer is due, on the pool's watchdog clock.</summary>
    public TimeSpan TimerDue { get; set; }
}
