/*
 * The monitor's small vocabularies: where a sample's processor figures came from, what the
 * processor meter draws for it, and which kind of core a logical processor sits on.
 */
namespace SelsaRel.App.Services.Monitoring;

/// <summary>Where a <see cref="MonitorSample"/>'s processor figures came from.</summary>
public enum ProcessorSource
{
    /// <summary>
    /// No processor figures: machine sampling is switched off, or the counters can't be read;
    /// <see cref="MonitorSample.MachineSampling"/> says which.
    /// </summary>
    Off,

    /// <summary>The counters can be read, but no interval has been measured yet: the first sample of a run, or the one after a gap.</summary>
    Measuring,

    /// <summary>Only the whole computer's average was measured.</summary>
    Aggregate,

    /// <summary>Every logical processor was measured.</summary>
    PerProcessor,
}

/// <summary>What the processor meter draws for a sample.</summary>
public enum MeterMode
{
    /// <summary>Nothing: there are no processor figures.</summary>
    None,

    /// <summary>One cell for the whole computer's average.</summary>
    Average,

    /// <summary>One cell for each logical processor.</summary>
    PerProcessor,
}

/// <summary>Which kind of core a logical processor belongs to.</summary>
public enum CoreKind
{
    /// <summary>The processor doesn't tell its cores apart.</summary>
    Plain,

    /// <summary>A performance core of a hybrid processor.</summary>
    Performance,

    /// <summary>An efficiency core of a hybrid processor.</summary>
    Efficiency,
}
