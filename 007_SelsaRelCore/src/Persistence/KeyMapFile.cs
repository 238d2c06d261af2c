/*
 * Turns a key map into an annotated text file and back. Write compares the map with fresh defaults
 * and stores only the differences under a header that lists every default. Read parses the entries
 * and first checks for a format marker. An unmarked file that mostly repeats the legacy layout
 * loses the entries that only echo those old defaults. A file marked for an earlier version has
 * each entry checked with SkipChangedEntries against the layouts it was written for. The remaining
 * entries are then applied on top of the current defaults.
 */
using System.Text;
using SelsaRel.Core.Commands;

namespace SelsaRel.Core.Persistence;

// The custom bindings SelsaRel keeps between runs, as an annotated .json file: a comment
// header followed by a JSON object of the changes to the default keys.

public static class KeyMapFile
{
    // Checked when a file is read, so a marked file is never taken for a legacy full-map dump.
    public static IReadOnlyList<string> KnownFormatMarkers { get; } = ["SelsaRel key map v4", "SelsaRel key map v3", "SelsaRel key map v2"];

    /// <summary>
    /// Written into the first header line by Write, so a file saved now is treated by Read as
    /// current and gets none of the legacy or earlier-format handling.
    /// </summary>
    public const string FormatMarker = "SelsaRel key map v4";

    /// <summary>
    /// A file carrying this marker is checked by EarlierFormat against the CreateV3Default layout.
    /// </summary>
    public const string PreviousFormatMarker = "SelsaRel key map v3";

    /// <summary>
    /// A file carrying this marker is checked against both the CreateV2Default and CreateV3Default
    /// layouts.
    /// </summary>
    public const string FirstFormatMarker = "SelsaRel key map v2";

    // The file itself: the header listing each command's default keys, then the overrides.
    public static string Write(KeyMap map)
    {
        ArgumentNullException.ThrowIfNull(map);
        // One fresh default map serves both the header listing and the diff, so both describe the
        // same baseline.
        var defaults = KeyMap.CreateDefault();
        return Header(defaults) + map.ToOverridesJson(defaults) + "\n";
    }

    // Takes the text of a key-map file and applies its overrides to the default keys;
    // problems found on the way go to errors. legacy is set when the text carries no
    // marker and its entries are a dump of the whole map as an earlier SelsaRel wrote it;
    // the entries that only repeat those old defaults are then dropped.
    public static KeyMap Read(string text, List<string> errors, out bool legacy)
    {
        ArgumentNullException.ThrowIfNull(text);
        var entries = KeyMap.ParseOverrides(text, errors);
        // Markers are matched as plain ordinal substrings anywhere in the text, including inside
        // the JSON. The legacy test counts the entries as parsed, before any are dropped by the
        // steps below.
        legacy = !KnownFormatMarkers.Any(marker => text.Contains(marker, StringComparison.Ordinal)) && IsLegacyFullMap(entries);
        if (legacy)
        {
            var oldDefaults = CreateLegacyDefault();
            // Entries are dropped only when the old defaults gave that chord to that very command.
            // For example, "D": "NextPage" goes, while "D": "Undo" or a chord the old defaults
            // never bound stays.
            entries = [.. entries.Where(e => !oldDefaults.TryGetCommand(e.Key, out var defaultCommand) || defaultCommand != e.Value)];
        }
        // Runs for every file, legacy or not, and adds its findings to the same errors list.
        entries = KeyMap.SkipUnavailable(entries, errors);
        // A file marked for an earlier version is checked against the default keys it
        // was written for.
        if (EarlierFormat(text) is { } earlier)
        {
            entries = SkipChangedEntries(entries, earlier.defaults, earlier.name, errors);
        }
        // The surviving entries are applied to a fresh default map, so every command missing from
        // the file keeps its current default keys.
        var map = KeyMap.CreateDefault();
        map.ApplyOverrides(entries);
        return map;
    }

    // The name a file's marker has for errors, and the earlier default keys the file may
    // have been written for: the v3 layout for PreviousFormatMarker, the v2 and v3 ones
    // for FirstFormatMarker; a current or missing marker gives no result.
    internal static (string name, IReadOnlyList<KeyMap> defaults)? EarlierFormat(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The current marker is tested first, so text that contains both the current and an older
        // marker is treated as current.
        if (text.Contains(FormatMarker, StringComparison.Ordinal))
        {
            return null;
        }
        if (text.Contains(PreviousFormatMarker, StringComparison.Ordinal))
        {
            return (MarkerName(PreviousFormatMarker), [CreateV3Default()]);
        }
        if (text.Contains(FirstFormatMarker, StringComparison.Ordinal))
        {
            // An entry in a v2 file counts as unchanged if either the v2 or the v3 layout gave its
            // chord to the chord's current owner.
            return (MarkerName(FirstFormatMarker), [CreateV2Default(), CreateV3Default()]);
        }
        return null;
    }

    // An entry is kept silently when its chord has no owner in the current defaults, when
    // it binds the chord to its current owner, or when an earlier default already gave the
    // chord to that owner. Otherwise it takes the chord from its current owner and a
    // warning is added; an entry that only unbinds the chord is skipped.
    internal static List<KeyValuePair<KeyChord, CommandId>> SkipChangedEntries(IEnumerable<KeyValuePair<KeyChord, CommandId>> entries, IReadOnlyList<KeyMap> earlierDefaults, string formatName, List<string> errors)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(earlierDefaults);
        // Owners are looked up in the current defaults and compared with the owners in each
        // earlier layout. An owner that matches in any earlier layout means the default did not
        // move under the entry.
        var defaults = KeyMap.CreateDefault();
        var kept = new List<KeyValuePair<KeyChord, CommandId>>();
        foreach (var entry in entries)
        {
            var (chord, value) = entry;
            var owner = OwnerIn(defaults, chord);
            // For example, take a v2 file with "E": "ToggleFlag". The v2 layout gave E to EditNote
            // and the v3 layout gave it to RotateCounterClockwise. The entry is kept silently if E
            // now has no owner, or belongs to ToggleFlag, EditNote or RotateCounterClockwise.
            // Under any other owner it draws a warning.
            if (owner == CommandId.None || owner == value || earlierDefaults.Any(d => OwnerIn(d, chord) == owner))
            {
                kept.Add(entry);
                continue;
            }
            var reason = $"'{chord}': '{value}' was written for the earlier default keys ({formatName}); {chord} belongs to {SelsaRel.Core.Commands.CommandInfo.DisplayName(owner)} now";
            // An unbinding entry would strip the chord from a command that did not hold it when
            // the file was written, so it is dropped.
            if (value == CommandId.None)
            {
                errors?.Add(reason + ", so the entry was skipped.");
            }
            else
            {
                // A rebinding entry is still honoured because it names a command explicitly. The
                // warning says that the current owner gives up the chord.
                errors?.Add(reason + ", which loses it.");
                kept.Add(entry);
            }
        }
        return kept;
    }

    /// <summary>
    /// CommandId.None doubles as the result for a chord the map does not bind, so callers cannot
    /// tell an unbound chord from one bound to None.
    /// </summary>
    private static CommandId OwnerIn(KeyMap map, KeyChord chord)
        => map.TryGetCommand(chord, out var command) ? command : CommandId.None;

    // "SelsaRel key map v2" -> "v2", for a warning aimed at the person reading it.
    private static string MarkerName(string marker) => marker.StartsWith("SelsaRel ", StringComparison.Ordinal) ? marker["SelsaRel ".Length..] : marker;

    // Entries that repeat at least three quarters of the legacy default bindings are taken
    // for a dump of the whole map rather than a few deliberate changes.
    public static bool IsLegacyFullMap(IReadOnlyCollection<KeyValuePair<KeyChord, CommandId>> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var oldDefaults = CreateLegacyDefault();
        // Only exact chord-and-command pairs count; a chord that is present but bound to another
        // command does not.
        var matches = entries.Count(e => oldDefaults.TryGetCommand(e.Key, out var defaultCommand) && defaultCommand == e.Value);
        // Integer arithmetic stands in for a 75% ratio. With 40 legacy bindings, 30 matches
        // qualify (120 >= 120) and 29 do not.
        return matches * 4 >= oldDefaults.Bindings.Count * 3;
    }

    // The explanation at the top of the file: the notation, the reset, and each command's
    // default keys, for someone reading the file with no other documentation.
    private static string Header(KeyMap defaults)
    {
        var text = new StringBuilder();
        // This first line carries FormatMarker, which is what lets Read recognise the file as
        // current.
        text.Append("// ").Append(FormatMarker).Append(": your changes to the default keys.\n");
        // The literal is written with CRLF breaks, and the Replace turns them into LF, so the
        // whole file uses "\n" just like the lines appended around it.
        text.Append("// Help > Customize shortcuts... writes this file; you can also edit it (SelsaRel reads it when it starts).\r\n// Each entry binds a key chord to a command; \"None\" takes a default key away, for example\r\n//   { \"Ctrl+J\": \"NextDocument\", \"Down\": \"None\" }\r\n// Chords use WPF key names with Ctrl/Alt/Shift/Win: \"Ctrl+Shift+S\", \"Shift+Right\", \"Space\", \"OemPlus\".\r\n// A command's first key is its key (the menus show it), the next its second key. Entries apply in order and\r\n// each makes its chord the command's last key, even one it had already: { \"Space\": \"MarkDocument\" } makes D\r\n// the document break's key and Space its second key.\r\n// The numpad works as the navigation keys (8 = Up, 3 = PageDown, 0 = Insert...) unless you bind its keys.\r\n// Delete this file to go back to the default keys (key first, then the second key), which are:\r\n".Replace("\r\n", "\n", StringComparison.Ordinal));
        // Commands are listed in CommandInfo.All order. Each chord list comes from the defaults
        // passed in, which Write takes from the same fresh default map it diffs against.
        foreach (var command in CommandInfo.All)
        {
            var chords = defaults.GetChords(command);
            // PadRight(26) lines up the key column. It pads but does not cut, so a longer command
            // name just pushes its keys to the right.
            text.Append("//   ").Append(command.ToString().PadRight(26)).Append(chords.Count == 0 ? "(no key)" : string.Join(", ", chords)).Append('\n');
        }
        // A blank line separates the comment header from the JSON object that follows.
        text.Append('\n');
        return text.ToString();
    }

    // The default keys of the earlier releases that wrote the whole map into the file.
    internal static KeyMap CreateLegacyDefault()
    {
        // Read uses this layout to recognise an unmarked full-map dump and to drop the entries
        // that only repeat it.
        var defaults = new KeyMap();
        defaults.Bind(CommandId.NextPage, "D", "Right");
        defaults.Bind(CommandId.PreviousPage, "A", "Left");
        defaults.Bind(CommandId.NextDocument, "S", "Down");
        defaults.Bind(CommandId.PreviousDocument, "W", "Up");
        defaults.Bind(CommandId.NextFamily, "Shift+S", "Shift+Down");
        defaults.Bind(CommandId.PreviousFamily, "Shift+W", "Shift+Up");
        defaults.Bind(CommandId.PageForwardBig, "Shift+D", "Shift+Right");
        defaults.Bind(CommandId.PageBackBig, "Shift+A", "Shift+Left");
        defaults.Bind(CommandId.FirstPage, "Home", "Ctrl+Home");
        defaults.Bind(CommandId.LastPage, "End", "Ctrl+End");
        defaults.Bind(CommandId.NextFlagged, "Tab");
        defaults.Bind(CommandId.PreviousFlagged, "Shift+Tab");
        defaults.Bind(CommandId.MarkDocument, "Space", "Enter");
        defaults.Bind(CommandId.MarkAttachment, "E", "Shift+Enter");
        defaults.Bind(CommandId.ClearBreak, "Q", "Backspace");
        defaults.Bind(CommandId.RotateClockwise, "R", "OemCloseBrackets");
        defaults.Bind(CommandId.RotateCounterClockwise, "Shift+R", "OemOpenBrackets");
        defaults.Bind(CommandId.RotateDocumentClockwise, "Ctrl+R");
        defaults.Bind(CommandId.ToggleExclude, "X", "Delete");
        defaults.Bind(CommandId.ToggleFlag, "F", "Insert");
        defaults.Bind(CommandId.Undo, "Z", "Ctrl+Z");
        defaults.Bind(CommandId.Redo, "Shift+Z", "Ctrl+Y", "Ctrl+Shift+Z");
        defaults.Bind(CommandId.ZoomFitPage, "D1");
        defaults.Bind(CommandId.ZoomFitWidth, "D2");
        defaults.Bind(CommandId.ZoomIn, "OemPlus", "Shift+OemPlus", "Add", "Ctrl+OemPlus");
        defaults.Bind(CommandId.ZoomOut, "OemMinus", "Subtract", "Ctrl+OemMinus");
        defaults.Bind(CommandId.ScrollUp, "PageUp");
        defaults.Bind(CommandId.ScrollDown, "PageDown");
        defaults.Bind(CommandId.CycleViewerDock, "V");
        defaults.Bind(CommandId.DockViewerLeft, "Ctrl+Shift+Left");
        defaults.Bind(CommandId.DockViewerRight, "Ctrl+Shift+Right");
        defaults.Bind(CommandId.FloatViewer, "Ctrl+Shift+F");
        defaults.Bind(CommandId.ToggleThumbnails, "T");
        defaults.Bind(CommandId.SwitchListView, "L");
        defaults.Bind(CommandId.GoTo, "G", "Ctrl+G");
        defaults.Bind(CommandId.EditNote, "N");
        defaults.Bind(CommandId.EditDocumentTitle, "Ctrl+T");
        defaults.Bind(CommandId.ShowShortcuts, "F1", "Shift+OemQuestion");
        defaults.Bind(CommandId.NewProject, "Ctrl+N");
        defaults.Bind(CommandId.OpenProject, "Ctrl+O");
        defaults.Bind(CommandId.SaveProject, "Ctrl+S");
        defaults.Bind(CommandId.SaveProjectAs, "Ctrl+Shift+S");
        defaults.Bind(CommandId.ImportPdfs, "Ctrl+I");
        defaults.Bind(CommandId.ExportProduction, "Ctrl+E");
        defaults.Bind(CommandId.ProductionSettings, "Ctrl+P");
        return defaults;
    }

    internal static KeyMap CreateV3Default()
    {
        // This is the layout that files marked with PreviousFormatMarker are checked against. It
        // is also one of the two layouts used for files marked with FirstFormatMarker.
        var defaults = new KeyMap();
        defaults.Bind(CommandId.NextPage, "Right");
        defaults.Bind(CommandId.PreviousPage, "Left");
        defaults.Bind(CommandId.NextDocument, "Down");
        defaults.Bind(CommandId.PreviousDocument, "Up");
        defaults.Bind(CommandId.PageForwardBig, "Shift+Right");
        defaults.Bind(CommandId.PageBackBig, "Shift+Left");
        defaults.Bind(CommandId.NextFamily, "PageDown");
        defaults.Bind(CommandId.PreviousFamily, "PageUp");
        defaults.Bind(CommandId.NextFlagged, "Shift+Down");
        defaults.Bind(CommandId.PreviousFlagged, "Shift+Up");
        defaults.Bind(CommandId.FirstPage, "Home");
        defaults.Bind(CommandId.LastPage, "End");
        defaults.Bind(CommandId.ZoomFitPage, "Insert");
        defaults.Bind(CommandId.ZoomFitWidth, "Delete");
        defaults.Bind(CommandId.ZoomIn, "OemPlus");
        defaults.Bind(CommandId.ZoomOut, "OemMinus");
        defaults.Bind(CommandId.ScrollDown, "Ctrl+Down");
        defaults.Bind(CommandId.ScrollUp, "Ctrl+Up");
        defaults.Bind(CommandId.MarkDocument, "Space", "D");
        defaults.Bind(CommandId.MarkAttachment, "A");
        defaults.Bind(CommandId.ClearBreak, "C");
        defaults.Bind(CommandId.ToggleExclude, "X");
        defaults.Bind(CommandId.ToggleFlag, "F");
        defaults.Bind(CommandId.RotateCounterClockwise, "E");
        defaults.Bind(CommandId.RotateClockwise, "R");
        defaults.Bind(CommandId.RotateDocumentClockwise, "Ctrl+R");
        defaults.Bind(CommandId.EditNote, "W");
        defaults.Bind(CommandId.EditDocumentTitle, "T");
        defaults.Bind(CommandId.Undo, "Ctrl+Z");
        defaults.Bind(CommandId.Redo, "Ctrl+Y");
        defaults.Bind(CommandId.SwitchListView, "Tab");
        defaults.Bind(CommandId.ToggleThumbnails, "Q");
        defaults.Bind(CommandId.CycleViewerDock, "V");
        defaults.Bind(CommandId.GoTo, "Ctrl+G");
        defaults.Bind(CommandId.ShowShortcuts, "F1");
        defaults.Bind(CommandId.NewProject, "Ctrl+N");
        defaults.Bind(CommandId.OpenProject, "Ctrl+O");
        defaults.Bind(CommandId.SaveProject, "Ctrl+S");
        defaults.Bind(CommandId.SaveProjectAs, "Ctrl+Shift+S");
        defaults.Bind(CommandId.ImportPdfs, "Ctrl+I");
        defaults.Bind(CommandId.ExportProduction, "Ctrl+E");
        defaults.Bind(CommandId.ProductionSettings, "Ctrl+P");
        defaults.Bind(CommandId.DockViewerLeft, "Ctrl+Shift+Left");
        defaults.Bind(CommandId.DockViewerRight, "Ctrl+Shift+Right");
        defaults.Bind(CommandId.FloatViewer, "Ctrl+Shift+F");
        return defaults;
    }

    internal static KeyMap CreateV2Default()
    {
        // Starts from the v3 layout; only the calls below touch it, on the chords D, W, E and
        // Shift+R.
        var defaults = CreateV3Default();
        // D and W are bound to CommandId.None here, so in this layout OwnerIn reports those chords
        // as having no owner.
        defaults.Bind(CommandId.None, "D", "W");
        defaults.Bind(CommandId.EditNote, "E");
        defaults.Bind(CommandId.RotateCounterClockwise, "Shift+R");
        return defaults;
    }
}
