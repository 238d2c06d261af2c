/*
 * Defines the columns each of the three workspace grids can draw, and the rules for which of them
 * a user may hide. Of picks a grid's fixed column list, IsOffered narrows it by the page-notes
 * feature, and CanHide also removes the grid's identity key. IsHidden, AnyHidden, SetHidden and
 * ShowAll all go through CanHide, so they agree on what counts as a hiding. The hidden keys live
 * in a per-grid List<string> on AppSettings, reached through HiddenIn, and SetHidden and ShowAll
 * change that list in place. InMode only relabels columns for display and never changes a key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelsaRel.Core.Persistence;

namespace SelsaRel.Core.Layout;

/// <summary>
/// One column a grid can offer: internal key (what hidden state is stored against in
/// settings), the header text the grid shows, and the text of its entry on the
/// <c>Headers</c> ribbon group.
/// </summary>
/// <remarks>
/// The header and the menu entry are kept apart because the menu entry carries the
/// underscore that marks its access key, and the header does not.
/// </remarks>
public sealed record GridColumn(string Key, string Header, string MenuText);

/// <summary>
/// The grids the workspace shows do not offer the same columns: the Documents grid
/// carries one row per document, the Pages grid one row per page, and folder-split
/// mode has a documents grid of its own.
/// </summary>
public static class GridColumns
{
    /// <summary>
    /// Reveals whatever is hidden. Offered on either grid's menu, since it touches both.
    /// </summary>
    public const string ShowAllMenuText = "Sho_w all columns";

    /// <summary>
    /// The Pages grid's note column, offered only when page notes are a product feature.
    /// </summary>
    public const string NoteKey = "Note";

    /// <summary>
    /// Folder-split mode's source-folder column.
    /// </summary>
    public const string FolderKey = "Folder";

    /// <summary>
    /// The column as drawn in the current mode. In split-name mode the Pages grid shows
    /// its page id as PAGE and its title as NAME; every other column, and every column
    /// outside that mode, is returned unchanged, so the key stays the same.
    /// </summary>
    public static GridColumn InMode(WorkspaceGrid grid, GridColumn column, bool splitName) =>
        !splitName || grid != WorkspaceGrid.Pages
            ? column
            : column.Key switch
            {
                "PageId" => column with { Header = "PAGE", MenuText = "PAGE" },
                "Title" => column with { Header = "NAME", MenuText = "_NAME" },
                _ => column,
            };

    /// <summary>
    /// Every column <paramref name="grid"/> can offer, in the order the grid draws them.
    /// </summary>
    public static IReadOnlyList<GridColumn> Of(WorkspaceGrid grid) => grid switch
    {
        WorkspaceGrid.Pages => Pages,
        WorkspaceGrid.SplitNameDocuments => SplitNameDocuments,
        _ => Documents,
    };

    /// <summary>
    /// The column the grid cannot work without: the rule a row is shown by and the key
    /// rows are deleted by. Never hidden.
    /// </summary>
    public static string IdentityKey(WorkspaceGrid grid) => grid switch
    {
        WorkspaceGrid.Pages => "PageId",
        WorkspaceGrid.SplitNameDocuments => "Name",
        _ => "BegDoc",
    };

    /// <summary>
    /// The ribbon group's header. Both are reached from anywhere in the workspace, so a
    /// label on either grid must name the grid it will change.
    /// </summary>
    public static string MenuHeader(WorkspaceGrid grid) =>
        grid == WorkspaceGrid.Pages ? "_Pages grid" : "_Documents grid";

    /// <summary>
    /// Whether <paramref name="grid"/> offers <paramref name="key"/> at all. A column
    /// belongs to a product feature as well as a grid - the Pages grid's note is offered
    /// only while page notes are enabled - so with the feature off the column is not
    /// offered, while any stored preference for it is left untouched.
    /// </summary>
    public static bool IsOffered(WorkspaceGrid grid, string key) =>
        Of(grid).Any(c => c.Key == key) &&
        (grid != WorkspaceGrid.Pages || key != NoteKey || ProductFeatures.PageNotes);

    /// <summary>
    /// Every column <paramref name="grid"/> offers in this production, in the order it
    /// draws them.
    /// </summary>
    public static IReadOnlyList<GridColumn> Offered(WorkspaceGrid grid) =>
        Of(grid).Where(c => IsOffered(grid, c.Key)).ToList();

    /// <summary>
    /// The Documents grid's columns in draw order. The Key strings are what HiddenIn's lists store
    /// and what IdentityKey names, so renaming a key leaves any stored hiding of the old key in the
    /// list, where CanHide makes every reader ignore it. BegDoc is this grid's identity key, so it
    /// is listed here but can never be hidden. Header and MenuText differ only where the menu entry
    /// adds an access-key underscore or, for #, a spelled-out name.
    /// </summary>
    public static IReadOnlyList<GridColumn> Documents { get; } =
    [
        new("Number", "#", "# (_number)"),
        new("Type", "TYPE", "_TYPE"),
        new("BegDoc", "BEGDOC", "BEGDOC"),
        new("EndDoc", "ENDDOC", "_ENDDOC"),
        new("BegAttach", "BEGATTACH", "BEG_ATTACH"),
        new("EndAttach", "ENDATTACH", "EN_DATTACH"),
        new("ParentId", "PARENTID", "_PARENTID"),
        new("AttachIds", "ATTACHIDS", "ATTACH_IDS"),
        new("Pages", "PAGES", "PA_GES"),
        new("Title", "TITLE", "TIT_LE"),
        new("Source", "SOURCE", "_SOURCE"),
        new("Custodian", "CUSTODIAN", "_CUSTODIAN"),
    ];

    /// <summary>
    /// The Pages grid's columns in draw order; PageId is the identity key. The last entry's key
    /// equals NoteKey, which is what lets IsOffered drop it while page notes are off, so the two
    /// must stay the same string. In split-name mode InMode draws PageId as PAGE and Title as NAME
    /// but keeps these keys, so stored hidings of them still apply.
    /// </summary>
    public static IReadOnlyList<GridColumn> Pages { get; } =
    [
        new("Number", "#", "# (_number)"),
        new("PageId", "PAGE ID", "PAGE ID"),
        new("Break", "BREAK", "_BREAK"),
        new("DocNumber", "DOC #", "_DOC #"),
        new("Title", "TITLE", "_TITLE"),
        new("SourcePage", "SOURCE : PAGE", "_SOURCE : PAGE"),
        new("Rotation", "ROTATION", "_ROTATION"),
        new("Excluded", "EXCLUDED", "_EXCLUDED"),
        new("Flag", "FLAG", "_FLAG"),
        new("Note", "NOTE", "N_OTE"),
    ];


    /// <summary>
    /// Folder-split mode's documents grid.
    /// </summary>
    public static IReadOnlyList<GridColumn> SplitNameDocuments { get; } =
    [
        new("Number", "#", "# (_number)"),
        new("Name", "NAME", "NAME"),
        new(FolderKey, "FOLDER", "_FOLDER"),
        new("Pages", "PAGES", "PA_GES"),
        new("Source", "SOURCE", "_SOURCE"),
        new("FirstPage", "FIRST PAGE", "FIRST _PAGE"),
    ];

    /// <summary>
    /// The hidden-column list a grid reads and writes, in the settings document it is
    /// persisted to.
    /// </summary>
    public static List<string> HiddenIn(AppSettings settings, WorkspaceGrid grid) => grid switch
    {
        WorkspaceGrid.Pages => settings.HiddenPagesColumns,
        WorkspaceGrid.SplitNameDocuments => settings.HiddenSplitNameColumns,
        _ => settings.HiddenDocumentsColumns,
    };

    /// <summary>
    /// Whether <paramref name="key"/> is offered at all, is not the identity column, and
    /// is on <paramref name="hidden"/>.
    /// </summary>
    /// <remarks>
    /// This is every grid's reading of "is this column hidden", in one place: the hidden
    /// state is stored against the key rather than the position, so a version that adds,
    /// removes or reorders a column still reads the file this one wrote.
    /// </remarks>
    public static bool IsHidden(IEnumerable<string> hidden, WorkspaceGrid grid, string key) =>
        CanHide(grid, key) && hidden.Contains(key, StringComparer.Ordinal);

    /// <summary>
    /// Whether anything is hidden on <paramref name="grid"/>.
    /// </summary>
    /// <remarks>
    /// Only the keys this grid may hide count: a stored key the grid does not offer
    /// leaves it reading as showing everything.
    /// </remarks>
    public static bool AnyHidden(IEnumerable<string> hidden, WorkspaceGrid grid) =>
        hidden.Any(k => CanHide(grid, k));

    /// <summary>
    /// Hides or shows <paramref name="key"/> (showing drops every copy of it from
    /// <paramref name="hidden"/>), and says whether anything changed.
    /// </summary>
    public static bool SetHidden(List<string> hidden, WorkspaceGrid grid, string key, bool hide)
    {
        // The identity column and any column the grid does not offer are never added or removed,
        // and the call reports no change. For example, hiding PageId on the Pages grid returns
        // false and leaves the list as it was.
        if (!CanHide(grid, key)) return false;
        // Showing removes every entry equal to the key, so a list that somehow holds Flag twice
        // loses both copies and returns true. A false result means the key was not hidden.
        if (!hide) return hidden.RemoveAll(k => k == key) > 0;
        // Hiding a key that is already hidden changes nothing, so SetHidden never adds a second
        // copy of a key.
        if (hidden.Contains(key, StringComparer.Ordinal)) return false;
        // New hidings are appended, so the list records the order in which columns were hidden,
        // not the grid's draw order; the readers here only test membership.
        hidden.Add(key);
        return true;
    }

    /// <summary>
    /// Drops every hiding <paramref name="grid"/> may be given, and says whether anything
    /// changed.
    /// </summary>
    /// <remarks>
    /// Filters by the same rule a hiding has to, so a key the grid does not offer is
    /// left in the list.
    /// </remarks>
    public static bool ShowAll(List<string> hidden, WorkspaceGrid grid) =>
        hidden.RemoveAll(k => CanHide(grid, k)) > 0;

    /// <summary>
    /// Whether <paramref name="key"/> names a column this grid offers and its user may
    /// hide: every offered column but the identity one.
    /// </summary>
    public static bool CanHide(WorkspaceGrid grid, string key) =>
        key != IdentityKey(grid) && IsOffered(grid, key);
}
