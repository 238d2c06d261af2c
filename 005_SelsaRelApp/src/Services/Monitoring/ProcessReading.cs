namespace SelsaRel.App.Services.Monitoring;

/// <summary>
/// What was read from one process.
/// </summary>
/// <param name="ProcessId">Which process the reading is of, which is what
/// lets a growth be taken between two readings.</param>
/// <param name="CpuTime">Total processor time the process has ever had, null
/// where the operating system will not say.</param>
/// <param name="PrivateBytes">Private committed memory, null where the
/// operating system will not say.</param>
/// <param name="WriteBytes">Bytes the process has written over its lifetime,
/// null where the operating system will not say.</param>
public readonly record struct ProcessReading(
    int ProcessId,
    TimeSpan? CpuTime,
    long? PrivateBytes,
    long? WriteBytes);
