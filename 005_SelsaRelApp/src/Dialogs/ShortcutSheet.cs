/*
 * Prints the current key map as a one-page-wide reference sheet and models each command's row in
 * the shortcut list. Print asks for a printer, projects the map through KeyboardSheet.Build, then
 * lays it out with Build at the printable size. Build writes a title and a note, then a two-column
 * table with one section per hand, one for anywhere chords and, when needed, one for unbound
 * commands. ShortcutRow stays empty until Refresh reads a command's chords from the current map
 * and the defaults; Refresh then recomputes every derived property and raises one change
 * notification for all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.App.Services;
using SelsaRel.Core.Commands;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// Prints the current keyboard map as a quick reference, laid out like the screen: left hand and
/// right hand key caps, the anywhere chords and the unbound remainder.
/// </summary>
public static class ShortcutSheet
{
    public static void Print(Window owner, KeyMap keyMap, bool splitName = false)
    {
        var dialog = new PrintDialog();
        try
        {
            // ShowDialog returns a nullable bool, so cancelling or closing the dialog returns
            // before anything is laid out.
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // The sheet is sized to the printer's printable area, so the page and its single
            // column match what the chosen printer can actually print.
            var sheet = Build(KeyboardSheet.Build(keyMap), dialog.PrintableAreaWidth, dialog.PrintableAreaHeight, splitName);
            dialog.PrintDocument(((IDocumentPaginatorSource)sheet).DocumentPaginator, "SelsaRel keyboard map");
        }
        catch (Exception exception)
        {
            // Any exception from layout or printing is shown to the user as an alert on the owner
            // window and is not rethrown.
            DialogHost.Alert(owner, "Printing failed", exception.Message, MessageKind.Error);
        }
    }

    /// <summary>Lay out the sheet at a page size; exposed so it can be tested without a printer.</summary>
    public static FlowDocument Build(KeyboardSheet sheet, double pageWidth, double pageHeight, bool splitName = false)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        // ColumnWidth equal to PageWidth keeps the flow document to one column, and the font falls
        // back to a fixed list when there is no running application or the resource is missing.
        var page = new FlowDocument
        {
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            ColumnWidth = pageWidth,
            PagePadding = new Thickness(48),
            FontFamily = Application.Current?.TryFindResource("UR.MonoFont") as FontFamily ?? new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 10,
            Foreground = Brushes.Black,
            Background = Brushes.White,
        };

        page.Blocks.Add(new Paragraph(new Run("SelsaRel keyboard map")) { FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        page.Blocks.Add(new Paragraph(new Run("Left hand unitizes (thumb on Space), right hand navigates (arrows and the navigation cluster; the numpad works as those keys). Navigation keys repeat while held. A command with two keys lists its key first."))
        {
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 0, 0, 8),
        });

        var table = new Table { CellSpacing = 0 };
        // The 2:5 star widths give the key column two sevenths of the table width and the command
        // column the rest.
        table.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(5, GridUnitType.Star) });

        // Every section names commands through this one local function, so the splitName choice
        // applies to the whole sheet.
        string Speak(CommandId command) => CommandInfo.DisplayName(command, splitName);

        AddSection(table, "Left hand · unitize", Keys(sheet.LeftCaps, sheet.LeftChords, Speak));
        AddSection(table, "Right hand · navigate & view", Keys(sheet.RightCaps, sheet.RightChords, Speak));
        AddSection(table, "Anywhere · either hand", sheet.AnywhereChords.Select(b => (b.Chord.ToDisplayString(), Speak(b.Command))));
        // The unbound section is skipped when it would be empty, so the sheet never shows a header
        // with no rows under it.
        if (sheet.Unbound.Count > 0)
        {
            // Unbound commands have no key, so the key column shows a dash.
            AddSection(table, "No key (Help › Customize shortcuts… assigns one)", sheet.Unbound.Select(c => ("—", Speak(c))));
        }

        page.Blocks.Add(table);
        return page;
    }

    /// <summary>
    /// Bound caps are grouped by command and ordered by CommandId, and the hand's chords follow
    /// unsorted. The key text keeps only the command's own keys that sit on this hand's caps, in
    /// the command's key order. For example, if CommandKeys is [S, A] and both caps are here, the
    /// text joins S then A, so the first key is listed first.
    /// </summary>
    private static IEnumerable<(string Keys, string Command)> Keys(IReadOnlyList<BoundKeyCap> caps, IReadOnlyList<BoundChord> chords, Func<CommandId, string> name)
    {
        // A command can own a cap and a second cap: show both, joined.
        var rows = caps
            .Where(c => c.IsBound)
            .GroupBy(c => c.Command)
            .OrderBy(g => g.Key)
            .Select(g => (
                Keys: KeyboardSheet.JoinKeys(g.First().CommandKeys.Where(k => g.Any(c => c.Chord == k))),
                Command: name(g.Key)))
            .Concat(chords.Select(b => (Keys: b.Chord.ToDisplayString(), Command: name(b.Command))));
        // The query is lazy and runs only when AddSection enumerates it.
        return rows;
    }

    private static void AddSection(Table table, string title, IEnumerable<(string Keys, string Command)> rows)
    {
        // Each section gets its own row group, and its header cell spans both columns with a rule
        // under it.
        var group = new TableRowGroup();
        var header = new TableRow();
        header.Cells.Add(new TableCell(new Paragraph(new Run(title)) { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 2) })
        {
            ColumnSpan = 2,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0, 0, 0, 1),
        });
        group.Rows.Add(header);

        foreach (var (keys, command) in rows)
        {
            var row = new TableRow();
            row.Cells.Add(Cell(keys, FontWeights.SemiBold));
            row.Cells.Add(Cell(command, FontWeights.Normal));
            group.Rows.Add(row);
        }

        table.RowGroups.Add(group);
    }

    /// <summary>
    /// Each cell has a light bottom rule and right padding that keeps the key text apart from the
    /// command text.
    /// </summary>
    private static TableCell Cell(string text, FontWeight weight) => new(new Paragraph(new Run(text)) { Margin = new Thickness(0, 2, 0, 2) })
    {
        FontWeight = weight,
        Padding = new Thickness(0, 0, 8, 0),
        BorderBrush = Brushes.LightGray,
        BorderThickness = new Thickness(0, 0, 0, 0.5),
    };
}

/// <summary>A chord as the sheet draws it: each key labelled separately, plus the line below the keys.</summary>
public sealed record ChordView(IReadOnlyList<string> Keys, string Text)
{
    /// <summary>
    /// The separate key labels come from DisplayParts, and the text below the keys comes from
    /// ToDisplayString.
    /// </summary>
    public static ChordView Of(KeyChord chord) => new(chord.DisplayParts(), chord.ToDisplayString());
}

/// <summary>
/// One row of the shortcut list: a command, its keys and whether they differ from the defaults.
/// </summary>
public sealed class ShortcutRow : ObservableObject
{
    /// <summary>
    /// Until Refresh runs, the row has no chords, so Key is null, IsUnbound is true and Describe
    /// gives "no shortcut".
    /// </summary>
    private IReadOnlyList<KeyChord> _chords = [];
    /// <summary>
    /// With empty search text, any non-empty term fails to match, while an empty term list matches
    /// every row.
    /// </summary>
    private string _searchText = "";

    /// <summary>Keys beyond the second, when the command has them.</summary>
    public IReadOnlyList<ChordView> ExtraKeys { get; private set; } = [];

    public ShortcutRow(CommandId command)
    {
        Command = command;
        Name = CommandInfo.DisplayName(command);
        Category = CommandInfo.Category(command);
    }

    public CommandId Command { get; }

    public string Name { get; }
    public string Category { get; }

    /// <summary>The command's key; null when unbound.</summary>
    public ChordView? Key { get; private set; }

    /// <summary>Its second key, when it has one.</summary>
    public ChordView? SecondKey { get; private set; }

    /// <summary>
    /// Unbound means there is no first chord, since Key is always built from chord zero.
    /// </summary>
    public bool IsUnbound => Key is null;

    public bool HasSecondKey => SecondKey is not null;

    /// <summary>Whether the command has keys beyond the second.</summary>
    public bool HasExtraKeys => ExtraKeys.Count > 0;

    /// <summary>Their display text, for the speech line's "also X" part.</summary>
    public string ExtraKeysText => HasExtraKeys ? "also " + string.Join(", ", ExtraKeys.Select(k => k.Text)) : "";

    public bool IsCustomized { get; private set; }

    /// <summary>
    /// An unbound command whose default had keys reads as "Name: no shortcut (changed)".
    /// </summary>
    public string AutomationName => $"{Name}: {Describe(_chords)}{(IsCustomized ? " (changed)" : "")}";

    /// <summary>The command's chord in the given slot, or null when the slot is empty.</summary>
    public KeyChord? ChordAt(int slot) => slot >= 0 && slot < _chords.Count ? _chords[slot] : null;

    /// <summary>Does the command already hold this chord?</summary>
    public bool HasChord(KeyChord chord) => _chords.Contains(chord);

    /// <summary>All search terms present among this row's own text, case-insensitively.</summary>
    public bool Matches(IReadOnlyList<string> terms) => terms.All(t => _searchText.Contains(t, StringComparison.OrdinalIgnoreCase));

    /// <summary>The command's keys spoken: the first, then "second key" and "also" for the rest; "no shortcut" when none.</summary>
    public static string Describe(IReadOnlyList<KeyChord> chords)
    {
        if (chords.Count == 0)
        {
            return "no shortcut";
        }

        // For chords A, B and C the result is "A, second key B, also C".
        var text = chords[0].ToDisplayString();
        if (chords.Count > 1)
        {
            text += ", second key " + chords[1].ToDisplayString();
        }

        if (chords.Count > 2)
        {
            text += ", also " + string.Join(", ", chords.Skip(2).Select(c => c.ToDisplayString()));
        }

        return text;
    }

    internal void Refresh(KeyMap keyMap, KeyMap defaults)
    {
        // GetChords is the only source of keys, so this must run before the row reflects any map,
        // and again after every change to it.
        _chords = keyMap.GetChords(Command);
        Key = _chords.Count > 0 ? ChordView.Of(_chords[0]) : null;
        SecondKey = _chords.Count > 1 ? ChordView.Of(_chords[1]) : null;
        ExtraKeys = _chords.Skip(2).Select(ChordView.Of).ToList();
        // SequenceEqual is order-sensitive, so the same keys in swapped slots also count as
        // customized.
        IsCustomized = !_chords.SequenceEqual(defaults.GetChords(Command));
        // The search text holds the command name, category, enum name and both the display and
        // ToString forms of each chord, so a search by any of these finds the row.
        _searchText = string.Join(" ", new[] { Name, Category, Command.ToString() }.Concat(_chords.Select(c => c.ToDisplayString())).Concat(_chords.Select(c => c.ToString())));
        // The property setters do not raise notifications, so an empty property name tells
        // bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
    }
}

/// <summary>A change to one key slot of a command, with the texts that explain it.</summary>
public sealed record KeyChange(CommandId Command, int Slot, KeyChord? Chord, string Unchanged, CommandId TakenFrom, string Question, string Note);
