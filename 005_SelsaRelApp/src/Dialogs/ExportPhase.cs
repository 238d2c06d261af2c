/*
 * Where the export dialog stands, how its last run ended, and where an announcement is read.
 */
namespace SelsaRel.App.Dialogs;

/// <summary>The export dialog's phase.</summary>
public enum ExportPhase
{
    /// <summary>Reading the project and the folder before the review.</summary>
    Checking,

    /// <summary>The review: the settings, warnings and errors, and the Export button.</summary>
    Review,

    /// <summary>An export is running.</summary>
    Running,

    /// <summary>The running export is stopping.</summary>
    Cancelling,

    /// <summary>The export finished; the result page is showing.</summary>
    Succeeded,
}

/// <summary>How the dialog's last run ended.</summary>
public enum ExportRunOutcome
{
    /// <summary>No run has ended yet.</summary>
    NotRun,

    /// <summary>The export finished.</summary>
    Succeeded,

    /// <summary>The export was cancelled.</summary>
    Cancelled,

    /// <summary>The export failed.</summary>
    Failed,
}

/// <summary>Where an <see cref="ExportAnnouncement"/> is read.</summary>
public enum ExportAnnouncementTarget
{
    /// <summary>The announcement line, where news shows for a while.</summary>
    Announcement,

    /// <summary>The stage heading: the step now under way.</summary>
    Stage,
}
