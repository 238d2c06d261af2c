namespace SelsaRel.App.Services.Monitoring;

/// <summary>
/// Samples the machine and the SelsaRel processes while an export runs. Built stopped by
/// <see cref="ExportMonitor.Create"/>; its owner starts and stops it.
/// </summary>
public interface IExportMonitor : IDisposable
{
    /// <summary>How often a sample is taken while running.</summary>
    TimeSpan Interval { get; }

    /// <summary>Whether the monitor is sampling.</summary>
    bool IsRunning { get; }

    /// <summary>The most recent sample, or null before the first.</summary>
    MonitorSample? Latest { get; }

    /// <summary>Raised on the monitor's own thread with every sample.</summary>
    event EventHandler<MonitorSample>? Sampled;

    /// <summary>Starts sampling; a new run of samples begins. Does nothing while already running.</summary>
    void Start();

    /// <summary>Stops sampling; <see cref="Latest"/> keeps the last sample.</summary>
    void Stop();
}
