namespace SelsaRel.App.Services;

/// <summary>What the export's issue list does with a worker failure.</summary>
public enum WorkerFailureTreatment
{
    /// <summary>Filed as an issue of the export.</summary>
    Counted,

    /// <summary>A background job the export never asked for.</summary>
    IgnoredBackground,

    /// <summary>The export counts it itself, as an OCR failure.</summary>
    IgnoredCountedByExport,

    /// <summary>It ends the export, which reports it as the run's error.</summary>
    IgnoredEndsExport,
}

/// <summary>What setting the worker-process count did.</summary>
public enum WorkerCountChange
{
    /// <summary>The count was already that.</summary>
    Unchanged,

    /// <summary>The pool has, or will start with, the new count.</summary>
    AppliedNow,

    /// <summary>An export is using the pool: the new count applies once it ends.</summary>
    AfterExport,
}
