namespace SelsaRel.Core.Persistence;

/// <summary>How a <see cref="ProjectWriteQueue"/> job ended.</summary>
public enum ProjectWriteOutcome
{
    /// <summary>The file was written (or, for a delete, is gone).</summary>
    Written,
    /// <summary>Nothing needed writing: newer content is already on disk.</summary>
    Skipped,
    /// <summary>An auto save found the file on disk changed or gone since it was read, and left it.</summary>
    ChangedOutside,
    Failed,
    /// <summary>A queued auto save was dropped before it ran.</summary>
    Cancelled,
}
