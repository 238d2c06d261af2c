/*
 * The per-user settings kept in settings.json: recovery copies and saving, the workspace's view
 * choices and grid columns, folders last used, the viewer's placement, export and background OCR
 * choices for this PC, and what the update check last saw. Every property has a default, so a
 * missing or partial file still gives working settings.
 */
using System.Text.Json.Serialization;
using SelsaRel.Core.Model;

namespace SelsaRel.Core.Persistence;

/// <summary>The application's settings, read and written by <see cref="AppSettingsStore"/>.</summary>
public sealed class AppSettings
{
    /// <summary>The output folder new projects start with when none is set: Documents\SelsaRel Productions.</summary>
    public static string FallbackOutputFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SelsaRel Productions");

    // --- recovery copies and saving ---------------------------------------------------------

    public RecoveryCopyLocation RecoveryCopyLocation { get; set; }
    public string RecoveryCopyFolder { get; set; } = "";
    /// <summary>Folders chosen before the current one, most recent first (see <see cref="RecoveryCopies.RememberFolder"/>).</summary>
    public List<string>? RecoveryCopyFolderHistory { get; set; } = [];
    /// <summary>Seconds between timed recovery copies; 0 or less turns them off.</summary>
    public int AutosaveSeconds { get; set; } = 60;
    public bool ProjectAutoSave { get; set; }
    public int ProjectAutoSaveMinutes { get; set; } = 5;

    // --- projects and folders ---------------------------------------------------------------

    public List<string> RecentProjects { get; set; } = [];
    /// <summary>The output folder new projects start with; null for <see cref="FallbackOutputFolder"/>.</summary>
    public string? DefaultOutputFolder { get; set; }

    [JsonIgnore]
    public string EffectiveDefaultOutputFolder
        => string.IsNullOrWhiteSpace(DefaultOutputFolder) ? FallbackOutputFolder : DefaultOutputFolder;

    public ProjectMode NewProjectMode { get; set; }
    public string? LastProjectFolder { get; set; }
    public string? LastImportFolder { get; set; }
    public bool BreakAtEachImportedFile { get; set; } = true;

    // --- workspace --------------------------------------------------------------------------

    public AppTheme Theme { get; set; }
    public ZoomMode Zoom { get; set; }
    public double CustomZoom { get; set; } = 1;
    public bool ShowThumbnails { get; set; } = true;
    public bool ShowSettingsBar { get; set; } = true;
    public bool SettingsBarPinned { get; set; }
    public bool ShowStatusBar { get; set; } = true;
    public bool ShowRenderTime { get; set; }
    public bool ViewerDetailsExpanded { get; set; }
    public MapDensity MapDensity { get; set; }
    public bool MapShowsGrid { get; set; }
    /// <summary>Pages moved by the big page step.</summary>
    public int BigStep { get; set; } = 10;
    public List<string> HiddenPagesColumns { get; set; } = [];
    public List<string> HiddenDocumentsColumns { get; set; } = [];
    public List<string> HiddenSplitNameColumns { get; set; } = [];

    // --- viewer and dialogs -----------------------------------------------------------------

    public ViewerDockMode ViewerDock { get; set; }
    /// <summary>The side a floating viewer docks back to.</summary>
    public ViewerDockMode LastDockedSide { get; set; }
    public double DockedViewerWidth { get; set; } = 720;
    public WindowPlacement? FloatingViewer { get; set; }
    public double BookmarkWindowWidth { get; set; }
    public double BookmarkWindowHeight { get; set; }
    public bool ExportDetailsExpanded { get; set; }

    // --- this PC's export and OCR work ------------------------------------------------------

    /// <summary>The explicit foreground/background choice for exports; null when none was made.</summary>
    public bool? ExportInBackground { get; set; }
    public bool KeepAwakeDuringExport { get; set; } = true;
    public BackgroundOcrEffort BackgroundOcrEffort { get; set; } = BackgroundOcrEffort.Low;
    /// <summary>Worker processes; 0 means automatic.</summary>
    public int WorkerProcesses { get; set; }

    // --- updates ----------------------------------------------------------------------------

    public string? LastSeenVersion { get; set; }
    public bool AutoCheckForUpdates { get; set; } = true;
    public DateTime? LastUpdateCheckUtc { get; set; }
    public string? LastNotifiedUpdateVersion { get; set; }
    /// <summary>The newest feed sequence seen per update channel.</summary>
    public Dictionary<string, long>? FeedSequences { get; set; }

    /// <summary>Whether exports start in the background: the explicit choice, or else on a
    /// multi-session host only.</summary>
    public bool StartsExportsInBackground(bool isMultiSessionHost) => ExportInBackground ?? isMultiSessionHost;
}
