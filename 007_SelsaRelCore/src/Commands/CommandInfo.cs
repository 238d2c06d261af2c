namespace SelsaRel.Core.Commands;

/// <summary>
/// The names of the commands — the long name for menus and tooltips, the short
/// one for the strip — together with what a command puts on a page, the group
/// it is listed under and the hand its keys live under.
/// </summary>
public static class CommandInfo
{
    /// <summary>The longest word a <see cref="ShortName"/> may hold.</summary>
    public const int MaxShortNameWord = 7;

    /// <summary>
    /// Does holding this key down repeat the command? Navigation, undo and
    /// redo, zoom and scrolling do; everything else runs once.
    /// </summary>
    public static bool AllowsRepeat(CommandId id) => id switch
    {
        CommandId.NextPage or CommandId.PreviousPage
            or CommandId.NextDocument or CommandId.PreviousDocument
            or CommandId.NextFamily or CommandId.PreviousFamily
            or CommandId.PageForwardBig or CommandId.PageBackBig
            or CommandId.NextFlagged or CommandId.PreviousFlagged
            or CommandId.Undo or CommandId.Redo
            or CommandId.ZoomIn or CommandId.ZoomOut
            or CommandId.ScrollUp or CommandId.ScrollDown => true,
        _ => false,
    };

    /// <summary>
    /// Is this command one the program offers at all? Page notes are offered
    /// only when the product has them.
    /// </summary>
    public static bool IsAvailable(CommandId id) => id switch
    {
        CommandId.None => false,
        CommandId.EditNote => ProductFeatures.PageNotes,
        _ => true,
    };

    /// <summary>The reason given for a command that is not available.</summary>
    public static string UnavailableReason(CommandId id) =>
        id is CommandId.EditNote
            ? "Page notes are not available in this version"
            : $"'{id}' is not available in this version";

    /// <summary>
    /// Is a command with no key bound still listed? True for every available
    /// command except Reset review progress, the layout toggles and the
    /// project settings commands.
    /// </summary>
    public static bool ListedWhenUnbound(CommandId id) =>
        IsAvailable(id)
        && id is not (CommandId.ResetReviewProgress
            or CommandId.ToggleSettingsBar
            or CommandId.ToggleSettingsBarPinned
            or CommandId.ToggleStatusBar
            or CommandId.ToggleViewerDetails
            or CommandId.ToggleRenderTime
            or CommandId.ToggleProjectAutoSave
            or CommandId.RecoveryCopySettings
            or CommandId.ShowProjectInfo
            or CommandId.ShowPreferences);

    /// <summary>
    /// Does the command come with a default key? The ones listed here are
    /// reached through the menu and by their names instead.
    /// </summary>
    public static bool HasDefaultKey(CommandId id) => id switch
    {
        CommandId.None
            or CommandId.NextUnreviewedPage
            or CommandId.ResetReviewProgress
            or CommandId.ToggleSettingsBar or CommandId.ToggleSettingsBarPinned
            or CommandId.ToggleStatusBar or CommandId.ToggleViewerDetails
            or CommandId.ToggleRenderTime
            or CommandId.EditNote
            or CommandId.CustomizeShortcuts
            or CommandId.ToggleProjectAutoSave
            or CommandId.RecoveryCopySettings
            or CommandId.ShowProjectInfo
            or CommandId.ShowPreferences
            or CommandId.UnitizeCurrentPdfs => false,
        _ => true,
    };

    /// <summary>The long name, used in menus and tooltips.</summary>
    public static string DisplayName(CommandId id) => id switch
    {
        CommandId.NextPage => "Next page",
        CommandId.PreviousPage => "Previous page",
        CommandId.NextDocument => "Next document",
        CommandId.PreviousDocument => "Previous document / start of document",
        CommandId.NextFamily => "Next family",
        CommandId.PreviousFamily => "Previous family / start of family",
        // Big-step navigation: distinct from Next page/Previous page. Used to
        // skim many pages in one or two presses.
        CommandId.PageForwardBig => "Jump forward (big step)",
        CommandId.PageBackBig => "Jump back (big step)",
        CommandId.FirstPage => "First page",
        CommandId.LastPage => "Last page",
        CommandId.NextFlagged => "Next flagged page",
        CommandId.PreviousFlagged => "Previous flagged page",
        CommandId.NextUnreviewedPage => "Next unreviewed page",
        CommandId.ResetReviewProgress => "Reset review progress",
        CommandId.MarkDocument => "Toggle document break",
        CommandId.MarkAttachment => "Toggle attachment break",
        CommandId.ClearBreak => "Clear break",
        CommandId.RotateClockwise => "Rotate page right",
        CommandId.RotateCounterClockwise => "Rotate page left",
        CommandId.RotateDocumentClockwise => "Rotate whole document right",
        CommandId.ToggleExclude => "Exclude / include page",
        CommandId.ToggleFlag => "Flag / unflag page",
        CommandId.Undo => "Undo",
        CommandId.Redo => "Redo",
        CommandId.ZoomIn => "Zoom in",
        CommandId.ZoomOut => "Zoom out",
        CommandId.ZoomFitPage => "Fit page",
        CommandId.ZoomFitWidth => "Fit width",
        CommandId.ScrollUp => "Scroll page up",
        CommandId.ScrollDown => "Scroll page down",
        CommandId.DockViewerLeft => "Dock viewer left",
        CommandId.DockViewerRight => "Dock viewer right",
        CommandId.FloatViewer => "Float viewer (move to another monitor)",
        CommandId.CycleViewerDock => "Cycle viewer: right / left / floating",
        CommandId.ToggleThumbnails => "Show / hide thumbnails",
        CommandId.SwitchListView => "Next list (documents, pages, map)",
        CommandId.PreviousListView => "Previous list (documents, pages, map)",
        CommandId.ToggleSettingsBar => "Show / hide settings bar",
        CommandId.ToggleSettingsBarPinned => "Pin / collapse settings bar",
        CommandId.ToggleStatusBar => "Show / hide status bar",
        CommandId.ToggleRenderTime => "Show / hide page render time",
        CommandId.GoTo => "Go to page, Bates number or document",
        CommandId.EditNote => "Edit page note",
        CommandId.EditDocumentTitle => "Edit document title",
        CommandId.ShowShortcuts => "Keyboard map",
        CommandId.CustomizeShortcuts => "Customize shortcuts",
        CommandId.NewProject => "New project",
        CommandId.OpenProject => "Open project",
        CommandId.SaveProject => "Save project",
        CommandId.SaveProjectAs => "Save project as",
        CommandId.ImportPdfs => "Import PDFs",
        CommandId.ExportProduction => "Export production",
        CommandId.ProductionSettings => "Numbering & production settings",
        CommandId.ToggleProjectAutoSave => "Auto-save project on / off",
        CommandId.RecoveryCopySettings => "Recovery copy location",
        CommandId.ShowProjectInfo => "Project information",
        CommandId.ShowPreferences => "Preferences",
        CommandId.ToggleViewerDetails => "Page details under the viewer on / off",
        CommandId.UnitizeCurrentPdfs => "Unitize the current PDFs from their bookmarks",
        _ => id.ToString(),
    };

    /// <summary>The short name the strip prints under its key.</summary>
    public static string ShortName(CommandId id) => id switch
    {
        CommandId.NextPage => "Next page",
        CommandId.PreviousPage => "Prev page",
        CommandId.NextDocument => "Next doc",
        CommandId.PreviousDocument => "Prev doc",
        CommandId.NextFamily => "Next family",
        CommandId.PreviousFamily => "Prev family",
        CommandId.PageForwardBig => "Jump ahead",
        CommandId.PageBackBig => "Jump back",
        CommandId.FirstPage => "First page",
        CommandId.LastPage => "Last page",
        CommandId.NextFlagged => "Next flag",
        CommandId.PreviousFlagged => "Prev flag",
        CommandId.NextUnreviewedPage => "Resume",
        CommandId.ResetReviewProgress => "Reset review",
        CommandId.MarkDocument => "Doc break",
        CommandId.MarkAttachment => "Attach",
        CommandId.ClearBreak => "Clear break",
        CommandId.RotateClockwise => "Rotate right",
        CommandId.RotateCounterClockwise => "Rotate left",
        CommandId.RotateDocumentClockwise => "Rotate doc",
        CommandId.ToggleExclude => "Exclude",
        CommandId.ToggleFlag => "Flag",
        CommandId.Undo => "Undo",
        CommandId.Redo => "Redo",
        CommandId.ZoomIn => "Zoom in",
        CommandId.ZoomOut => "Zoom out",
        CommandId.ZoomFitPage => "Fit page",
        CommandId.ZoomFitWidth => "Fit width",
        CommandId.ScrollUp => "Scroll up",
        CommandId.ScrollDown => "Scroll down",
        CommandId.DockViewerLeft => "Dock left",
        CommandId.DockViewerRight => "Dock right",
        CommandId.FloatViewer => "Float viewer",
        CommandId.CycleViewerDock => "Move viewer",
        CommandId.ToggleThumbnails => "Thumbs",
        CommandId.SwitchListView => "Next list",
        CommandId.PreviousListView => "Prev list",
        CommandId.ToggleSettingsBar => "Show bar",
        CommandId.ToggleSettingsBarPinned => "Pin bar",
        CommandId.ToggleStatusBar => "Status bar",
        CommandId.ToggleRenderTime => "Render time",
        CommandId.GoTo => "Go to",
        CommandId.EditNote => "Note",
        CommandId.EditDocumentTitle => "Title",
        CommandId.ShowShortcuts => "Key map",
        CommandId.CustomizeShortcuts => "Edit keys",
        CommandId.NewProject => "New",
        CommandId.OpenProject => "Open",
        CommandId.SaveProject => "Save",
        CommandId.SaveProjectAs => "Save as",
        CommandId.ImportPdfs => "Import",
        CommandId.ExportProduction => "Export",
        CommandId.ProductionSettings => "Setup",
        CommandId.ToggleProjectAutoSave => "Auto save",
        CommandId.RecoveryCopySettings => "Recov copy",
        CommandId.ShowProjectInfo => "Project info",
        CommandId.ShowPreferences => "Prefs",
        CommandId.ToggleViewerDetails => "Details",
        CommandId.UnitizeCurrentPdfs => "Unitize",
        _ => id.ToString(),
    };

    // ---------------------------------------------------------------
    // The same names, but for a Split & Name project, where a few commands
    // mean something else. Every other command keeps its normal name.
    // ---------------------------------------------------------------

    /// <summary>The long name, with the Split & Name wording when
    /// <paramref name="splitName"/> is set.</summary>
    public static string DisplayName(CommandId id, bool splitName) => splitName ? id switch
    {
        CommandId.MarkAttachment => "Attachment break (not in Split & Name projects)",
        CommandId.EditDocumentTitle => "Edit document name",
        CommandId.GoTo => "Go to page or document",
        CommandId.ExportProduction => "Export named documents",
        CommandId.ProductionSettings => "Export settings",
        _ => DisplayName(id),
    } : DisplayName(id);

    /// <summary>The strip name, with the Split & Name wording when
    /// <paramref name="splitName"/> is set.</summary>
    public static string ShortName(CommandId id, bool splitName) => splitName ? id switch
    {
        CommandId.MarkAttachment => "Unused",
        CommandId.EditDocumentTitle => "Name",
        _ => ShortName(id),
    } : ShortName(id);

    /// <summary>
    /// What a command puts on a page; in a Split & Name project an attachment
    /// break puts nothing.
    /// </summary>
    public static CommandMark Mark(CommandId id, bool splitName) =>
        splitName && id == CommandId.MarkAttachment ? CommandMark.None : Mark(id);

    /// <summary>The group a command is listed under; anything not named here
    /// is <c>"File"</c>.</summary>
    public static string Category(CommandId id) => id switch
    {
        CommandId.NextPage or CommandId.PreviousPage or CommandId.NextDocument
            or CommandId.PreviousDocument or CommandId.NextFamily
            or CommandId.PreviousFamily or CommandId.PageForwardBig
            or CommandId.PageBackBig or CommandId.FirstPage or CommandId.LastPage
            or CommandId.NextFlagged or CommandId.PreviousFlagged
            or CommandId.NextUnreviewedPage
            or CommandId.GoTo => "Navigate",
        CommandId.ResetReviewProgress
            or CommandId.MarkDocument or CommandId.MarkAttachment or CommandId.ClearBreak
            or CommandId.RotateClockwise or CommandId.RotateCounterClockwise
            or CommandId.RotateDocumentClockwise or CommandId.ToggleExclude
            or CommandId.ToggleFlag or CommandId.Undo or CommandId.Redo
            or CommandId.EditNote
            or CommandId.EditDocumentTitle => "Unitize",
        CommandId.ZoomIn or CommandId.ZoomOut or CommandId.ZoomFitPage
            or CommandId.ZoomFitWidth or CommandId.ScrollUp
            or CommandId.ScrollDown => "Viewer",
        CommandId.DockViewerLeft or CommandId.DockViewerRight
            or CommandId.FloatViewer or CommandId.CycleViewerDock
            or CommandId.ToggleThumbnails
            or CommandId.SwitchListView or CommandId.PreviousListView
            or CommandId.ToggleSettingsBar or CommandId.ToggleSettingsBarPinned
            or CommandId.ToggleStatusBar or CommandId.ToggleViewerDetails
            or CommandId.ToggleRenderTime => "Layout",
        CommandId.ShowShortcuts or CommandId.CustomizeShortcuts => "Help",
        _ => "File",
    };

    /// <summary>Which hand a command's own shortcuts live under.</summary>
    public static KeyHand Home(CommandId id) => id switch
    {
        CommandId.NextPage or CommandId.PreviousPage or CommandId.NextDocument
            or CommandId.PreviousDocument or CommandId.NextFamily
            or CommandId.PreviousFamily or CommandId.PageForwardBig
            or CommandId.PageBackBig or CommandId.FirstPage or CommandId.LastPage
            or CommandId.NextFlagged or CommandId.PreviousFlagged
            or CommandId.NextUnreviewedPage => KeyHand.Right,
        CommandId.ResetReviewProgress
            or CommandId.MarkDocument or CommandId.MarkAttachment or CommandId.ClearBreak
            or CommandId.RotateClockwise or CommandId.RotateCounterClockwise
            or CommandId.RotateDocumentClockwise or CommandId.ToggleExclude
            or CommandId.ToggleFlag or CommandId.Undo or CommandId.Redo => KeyHand.Left,
        CommandId.ZoomIn or CommandId.ZoomOut or CommandId.ZoomFitPage
            or CommandId.ZoomFitWidth or CommandId.ScrollUp
            or CommandId.ScrollDown => KeyHand.Right,
        CommandId.CycleViewerDock or CommandId.ToggleThumbnails
            or CommandId.SwitchListView or CommandId.PreviousListView => KeyHand.Left,
        CommandId.GoTo or CommandId.EditNote or CommandId.EditDocumentTitle
            => KeyHand.Left,
        _ => KeyHand.Anywhere,
    };

    /// <summary>What a command puts on a page.</summary>
    public static CommandMark Mark(CommandId id) => id switch
    {
        CommandId.MarkDocument => CommandMark.Document,
        CommandId.MarkAttachment => CommandMark.Attachment,
        CommandId.ToggleFlag => CommandMark.Flag,
        CommandId.ToggleExclude => CommandMark.Exclude,
        _ => CommandMark.None,
    };

    /// <summary>The command groups, in the order they are shown.</summary>
    public static IReadOnlyList<string> Categories { get; } =
        ["Navigate", "Unitize", "Viewer", "Layout", "File", "Help"];

    /// <summary>Every command the program offers: each value of
    /// <see cref="CommandId"/> that <see cref="IsAvailable"/> accepts.</summary>
    public static IReadOnlyList<CommandId> All { get; } =
        Enum.GetValues<CommandId>().Where(IsAvailable).ToArray();
}
