namespace SelsaRel.App.Services.Monitoring;

/// <summary>
/// The application's own usage over one interval, each figure null where
/// nothing could be read.
/// </summary>
/// <param name="CpuTime">Processor time used during the interval.</param>
/// <param name="PrivateBytes">Private committed memory at the time of the
/// reading.</param>
/// <param name="WriteBytes">Bytes written during the interval.</param>
public readonly record struct SelsarelUsage(
    TimeSpan? CpuTime,
    long? PrivateBytes,
    long? WriteBytes);
