/*
 * The states a time-left reading can be in, and why the estimator's rate window restarted.
 */
namespace SelsaRel.App.Services;

/// <summary>What an <see cref="EtaReading"/> is saying.</summary>
public enum EtaState
{
    /// <summary>Nothing has run yet.</summary>
    NotStarted,

    /// <summary>The workers are still starting; the text says how far they are.</summary>
    Starting,

    /// <summary>Too little has been measured for an estimate.</summary>
    Estimating,

    /// <summary>Measuring again after a switch or a pause; the text says which.</summary>
    ReEstimating,

    /// <summary>A time left, measured from the rate.</summary>
    Estimate,

    /// <summary>The last items are with the workers: the time left is the longest job still owed.</summary>
    Tail,

    /// <summary>One of the last jobs has run well past its expected time.</summary>
    Overdue,

    /// <summary>A job has gone a long time without progress.</summary>
    Stalled,

    /// <summary>A step without a measured estimate is running; the text says what it does and for how long.</summary>
    Working,

    /// <summary>The export is stopping.</summary>
    Cancelling,

    /// <summary>The export has finished.</summary>
    Finished,
}

/// <summary>Why <see cref="EtaEstimator.RestartRateWindow"/> restarted the rate window.</summary>
public enum EtaRestartReason
{
    /// <summary>The pace was switched between full speed and the background.</summary>
    ModeSwitch,

    /// <summary>The machine resumed from sleep.</summary>
    Resume,

    /// <summary>The readings stopped for a while.</summary>
    Gap,
}
