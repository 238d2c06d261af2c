/*
 * Judges one attempt of one job at each watchdog check. A job that can't be starved of the CPU is
 * timed out once its window passes. A job that ran in background mode is judged by its activity
 * instead: one that made progress in its window carries on; one that made none is tested at a
 * higher priority, and is stopped as stalled if the test brings no progress either; one whose CPU
 * time since the attempt began reaches the spin limit is stopped as stuck in a loop.
 */
namespace SelsaRel.Workers.Pool;

/// <summary>The watchdog's state for one attempt of a job. Guarded by the pool's lock.</summary>
internal sealed class JobWatch
{
    /// <summary>CPU time below this share of the checked interval is no progress: 1 s of it in 5 min is none.</summary>
    private const double ProgressCpuShare = 0.02;

    /// <summary>Fewer bytes read and written than this in the checked interval is no progress.</summary>
    private const long ProgressIoBytes = 1024 * 1024;

    private readonly WatchdogSettings _settings;
    private ActivitySample? _baseline;
    private TimeSpan? _startCpu;

    public JobWatch(WatchdogSettings settings, TimeSpan now, bool starvable)
    {
        _settings = settings;
        Due = now + settings.Window;
        Starvable = starvable;
    }

    /// <summary>When the next check is due, on the watchdog clock.</summary>
    public TimeSpan Due { get; private set; }

    /// <summary>Whether the job ran in background mode, where it may only be waiting for the CPU.</summary>
    public bool Starvable { get; private set; }

    /// <summary>Whether the job is being tested at a higher priority.</summary>
    public bool Testing { get; private set; }

    /// <summary>The CPU time the job gained in the last checked interval.</summary>
    public TimeSpan? LastCpu { get; private set; }

    public void MarkStarvable() => Starvable = true;

    /// <summary>The activity the next check compares with; the first one also starts the spin count.</summary>
    public void SetBaseline(ActivitySample sample)
    {
        _baseline = sample;
        _startCpu ??= sample.CpuTime;
    }

    /// <summary>What to do at <paramref name="now"/>, given the job's activity (null when it couldn't be read).</summary>
    public WatchdogStep Decide(TimeSpan now, ActivitySample? sample)
    {
        if (now < Due)
        {
            return WatchdogStep.NotDue;
        }
        // Without a reading a job can't be judged by its activity, so the time decides.
        if (!Starvable || sample is null)
        {
            return WatchdogStep.KillTimedOut;
        }
        if (_baseline is not { } baseline)
        {
            SetBaseline(sample);
            Due = now + _settings.Window;
            return WatchdogStep.Rearm;
        }
        var cpu = sample.CpuTime - baseline.CpuTime;
        LastCpu = cpu;
        _baseline = sample;
        if (sample.CpuTime - _startCpu >= _settings.SpinCpu)
        {
            return WatchdogStep.KillSpinning;
        }
        var interval = Testing ? _settings.TestDuration : _settings.Window;
        var progress = cpu.Ticks >= interval.Ticks * ProgressCpuShare
            || sample.IoBytes - baseline.IoBytes >= ProgressIoBytes;
        if (Testing)
        {
            if (!progress)
            {
                return WatchdogStep.KillStalled;
            }
            // It gained CPU time once it had priority: it was only starved, so it carries on.
            Testing = false;
            Due = now + _settings.Window;
            return WatchdogStep.EndTest;
        }
        if (progress)
        {
            Due = now + _settings.Window;
            return WatchdogStep.Rearm;
        }
        Testing = true;
        Due = now + _settings.TestDuration;
        return WatchdogStep.StartTest;
    }
}
