/*
 * Public option and status enums that callers use to set background effort and the export profile,
 * tag a job's priority, choose a worker operation and watch a slot's lifecycle.
 */
namespace SelsaRel.Workers;

/// <summary>
/// How much of the machine background work may use.
/// </summary>
public enum BackgroundEffort
{
    /// <summary>
    /// Off is the first member, so it is the default value of an unset BackgroundEffort.
    /// </summary>
    Off,
    Low,
    Medium,
    Max,
}

/// <summary>
/// The scheduling profile export jobs run under.
/// </summary>
public enum ExportProfile
{
    FullSpeed,
    Background,
}

/// <summary>
/// The priority a job is submitted with.
/// </summary>
public enum JobPriority
{
    Background,
    Export,
}

/// <summary>
/// The engine operation kinds a worker can run.
/// </summary>
public enum WorkerJobKind
{
    WriteDocument,
    ExtractText,
    CountTextLayerChars,
    Ocr,
    Probe,
    ReadMetadata,
}

/// <summary>
/// The lifecycle state of a worker slot.
/// </summary>
public enum WorkerSlotState
{
    /// <summary>
    /// NotStarted is the zero value, so it is what a slot state reads before anything sets it.
    /// </summary>
    NotStarted,
    Starting,
    Restarting,
    Idle,
    Busy,
    Stopped,
}
