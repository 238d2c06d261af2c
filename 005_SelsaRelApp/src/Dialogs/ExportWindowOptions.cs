namespace SelsaRel.App.Dialogs;

/// <summary>
/// What the export dialog's owner needs from it once it closes.
/// </summary>
public sealed record ExportWindowOptions
{
    /// <summary>Run the export without keeping the window in front.</summary>
    public bool StartInBackground { get; init; }

    /// <summary>Keep the screen awake while the run lasts. On by default.</summary>
    public bool KeepAwake { get; init; } = true;

    /// <summary>
    /// Whether the window's "Details" section was open, so the next export can
    /// open it the same way.
    /// </summary>
    public bool DetailsExpanded { get; init; }
}

/// <summary>
/// One announcement for the dialog's live region: where it goes, what is said,
/// and whether it interrupts.
/// </summary>
public sealed record ExportAnnouncement(ExportAnnouncementTarget Target, string Text, bool Assertive = false);
