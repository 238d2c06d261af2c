/*
 * Turns the KeyMap into what the keyboard map screen shows: key caps placed on a grid, rows of key
 * combinations, and a line listing commands with no key. KeyboardMapViewModel builds a
 * KeyboardSheet from the map and wraps each cap and chord in its own view model, using the current
 * size metrics and naming mode. It rebuilds whenever the map raises Changed or IsSplitName
 * changes, then reports every property as changed. It stays subscribed to KeyMap.Changed until
 * Dispose. ListViewKinds steps forward and back through the list views in a fixed cycle.
 */
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.Core.Commands;

namespace SelsaRel.App.ViewModels;

public sealed class KeyCapViewModel
{
    /// <summary>
    /// Grid cells are measured in key units: position scales by unit and one gap is taken off the
    /// size. With a unit of 40 and a gap of 4, a key 1.5 wide becomes 56 wide and 36 high.
    /// </summary>
    public KeyCapViewModel(BoundKeyCap cap, double unit, double gap, bool splitName = false)
    {
        var cell = cap.Layout;
        Legend = cell.Legend;
        Command = cap.Command;
        IsBound = cap.IsBound;
        IsModifier = cell.IsModifier;
        Mark = CommandInfo.Mark(cap.Command, splitName);
        // Unbound keys get no label but still get a Mark.
        Label = IsBound ? CommandInfo.ShortName(cap.Command, splitName) : "";
        Left = cell.X * unit;
        Top = cell.Y * unit;
        Width = cell.Width * unit - gap;
        Height = unit - gap;
        // Modifier keys are named by their legend, and other keys by the display form of their
        // key.
        string key = cell.IsModifier ? cell.Legend : KeyChord.DisplayKey(cell.Key);
        string others = cap.OtherKeys.Count > 0 ? $" (also {KeyboardSheet.JoinKeys(cap.OtherKeys)})" : "";
        // Bound keys name the command and any other keys bound to it; unbound keys say they are a
        // modifier or have no shortcut. The screen reader text is the same string.
        ToolTip = IsBound
            ? $"{key}: {CommandInfo.DisplayName(cap.Command, splitName)}{others}"
            : cell.IsModifier ? key + " (modifier)" : key + ": no shortcut";
        AutomationName = ToolTip;
    }

    public string Legend { get; }
    public string Label { get; }
    public CommandId Command { get; }
    public bool IsBound { get; }
    public bool IsModifier { get; }
    public CommandMark Mark { get; }
    public double Left { get; }
    public double Top { get; }
    public double Width { get; }
    public double Height { get; }
    public string ToolTip { get; }
    /// <summary>
    /// What a screen reader says for the key.
    /// </summary>
    public string AutomationName { get; }
    public override string ToString() => AutomationName;
}

public sealed class ChordRowViewModel
{
    /// <summary>
    /// shortNames picks the short command name for the visible Action, while AutomationName always
    /// uses the full display name.
    /// </summary>
    public ChordRowViewModel(BoundChord chord, bool shortNames, bool splitName = false)
    {
        Keys = chord.Chord.DisplayParts();
        Text = chord.Chord.ToDisplayString();
        Command = chord.Command;
        Action = shortNames ? CommandInfo.ShortName(chord.Command, splitName) : CommandInfo.DisplayName(chord.Command, splitName);
        Mark = CommandInfo.Mark(chord.Command, splitName);
        AutomationName = Text + ": " + CommandInfo.DisplayName(chord.Command, splitName);
    }

    public IReadOnlyList<string> Keys { get; }
    public string Text { get; }
    public CommandId Command { get; }
    public string Action { get; }
    public CommandMark Mark { get; }
    public string AutomationName { get; }
    public override string ToString() => AutomationName;
}

/// <summary>
/// The whole keyboard, for review: the keys with what each does and the
/// key-combinations. Derives from <see cref="KeyMap"/> and follows it.
/// </summary>
public sealed class KeyboardMapViewModel : ObservableObject, IDisposable
{
    private readonly KeyMap _keyMap;
    private readonly double _unit;
    private readonly double _gap;
    private bool _disposed;
    private bool _isSplitName;

    private const string RepeatHint =
        "Navigation keys repeat while held. Text boxes keep their own keys.";

    public KeyboardMapViewModel(KeyMap keyMap, bool compact, bool splitName = false)
    {
        _keyMap = keyMap ?? throw new ArgumentNullException(nameof(keyMap));
        IsCompact = compact;
        _isSplitName = splitName;
        // Compact picks the smaller metrics set; every size below is fixed at construction and
        // does not follow later changes.
        KeyCapMetrics metrics = compact ? KeyCapMetrics.Compact : KeyCapMetrics.Full;
        _unit = metrics.Unit;
        _gap = metrics.Gap;
        LegendFontSize = metrics.LegendFontSize;
        LabelFontSize = metrics.LabelFontSize;
        LabelLineHeight = metrics.LabelLineHeight;
        ListFontSize = metrics.ListFontSize;
        CapPadding = new Thickness(metrics.PaddingX, metrics.PaddingY, metrics.PaddingX, metrics.PaddingY);
        RightColumnWidth = compact ? 200 : 300;
        // The left block is 7.25 units wide and 4 high, and the right block 3 by 6, each less one
        // gap. With a unit of 40 and a gap of 4, the left block is 286 by 156.
        LeftWidth = KeyboardLayout.LeftHandWidth * _unit - _gap;
        LeftHeight = KeyboardLayout.LeftHandHeight * _unit - _gap;
        RightWidth = KeyboardLayout.RightHandWidth * _unit - _gap;
        RightHeight = KeyboardLayout.RightHandHeight * _unit - _gap;
        // Rebuild runs before subscribing, so the lists are filled before any change event can
        // arrive.
        Rebuild();
        _keyMap.Changed += OnKeyMapChanged;
    }

    public bool IsCompact { get; }
    public double LegendFontSize { get; }
    public double LabelFontSize { get; }
    public double LabelLineHeight { get; }
    public double ListFontSize { get; }
    public Thickness CapPadding { get; }
    public double RightColumnWidth { get; }
    /// <summary>
    /// Total width is the left block, a fixed 24 and the right column. With the compact column of
    /// 200 and a left block of 286, that is 510, and each anywhere item is floor(510 / 3) = 170.
    /// </summary>
    public double TotalWidth => LeftWidth + 24 + RightColumnWidth;
    public double AnywhereItemWidth => Math.Floor(TotalWidth / 3.0);
    public double LeftWidth { get; }
    public double LeftHeight { get; }
    public double RightWidth { get; }
    public double RightHeight { get; }
    public IReadOnlyList<KeyCapViewModel> LeftCaps { get; private set; } = [];
    public IReadOnlyList<KeyCapViewModel> RightCaps { get; private set; } = [];
    public IReadOnlyList<ChordRowViewModel> LeftChords { get; private set; } = [];
    public IReadOnlyList<ChordRowViewModel> RightChords { get; private set; } = [];
    public IReadOnlyList<ChordRowViewModel> AnywhereChords { get; private set; } = [];
    public string UnboundText { get; private set; } = "";

    /// <summary>
    /// The repeat hint always shows; unbound commands are appended only when there are some.
    /// </summary>
    public string FooterText => UnboundText.Length > 0
        ? RepeatHint + " " + UnboundText
        : RepeatHint;
    public string NumpadNote => IsCompact
        ? "The numpad works too."
        : "The numpad works too: 8 4 6 2 are the arrows, 7 1 Home / End, 9 3 PgUp / PgDn, 0 Ins, . Del, + − zoom.";

    public bool IsSplitName
    {
        get => _isSplitName;
        set
        {
            // Setting the same value does nothing; a change rebuilds every cap and row with the
            // new names.
            if (_isSplitName == value)
                return;
            _isSplitName = value;
            Rebuild();
            OnPropertyChanged(string.Empty);
        }
    }

    public void Dispose()
    {
        // Dispose runs once and only unsubscribes; the built lists stay readable afterwards.
        if (_disposed)
            return;
        _disposed = true;
        _keyMap.Changed -= OnKeyMapChanged;
    }

    private void OnKeyMapChanged(object? sender, EventArgs e)
    {
        Rebuild();
        // An empty property name refreshes all bindings, since every list was replaced.
        OnPropertyChanged(string.Empty);
    }

    private void Rebuild()
    {
        KeyboardSheet sheet = KeyboardSheet.Build(_keyMap);
        // The mode is read once, so every cap and row of one build uses the same naming.
        bool splitName = _isSplitName;
        LeftCaps = sheet.LeftCaps.Select(c => new KeyCapViewModel(c, _unit, _gap, splitName)).ToList();
        RightCaps = sheet.RightCaps.Select(c => new KeyCapViewModel(c, _unit, _gap, splitName)).ToList();
        LeftChords = sheet.LeftChords.Select(c => new ChordRowViewModel(c, IsCompact, splitName)).ToList();
        RightChords = sheet.RightChords.Select(c => new ChordRowViewModel(c, IsCompact, splitName)).ToList();
        AnywhereChords = sheet.AnywhereChords.Select(c => new ChordRowViewModel(c, IsCompact, splitName)).ToList();
        // One unbound command reads as a sentence on its own; several are joined with commas.
        UnboundText = sheet.Unbound.Count switch
        {
            0 => "",
            1 => $"No key: {CommandInfo.DisplayName(sheet.Unbound[0], splitName)}.",
            _ => "No key: " + string.Join(", ", sheet.Unbound.Select(c => CommandInfo.DisplayName(c, splitName))) + ".",
        };
    }
}

/// <summary>The list the main window's workspace shows.</summary>
public enum ListViewKind
{
    Documents = 0,
    Pages,
    Map,
}

public static class ListViewKinds
{
    private static readonly ListViewKind[] Order =
        [ListViewKind.Documents, ListViewKind.Pages, ListViewKind.Map];
    private static readonly ListViewKind[] OrderWithoutMap =
        [ListViewKind.Documents, ListViewKind.Pages];

    /// <summary>
    /// Stepping wraps around: Next of Map is Documents. With the map hidden, the cycle has only two
    /// entries.
    /// </summary>
    public static ListViewKind Next(this ListViewKind kind, bool mapShown = true)
    {
        var order = mapShown ? Order : OrderWithoutMap;
        return order[(IndexOf(order, kind) + 1) % order.Length];
    }

    public static ListViewKind Previous(this ListViewKind kind, bool mapShown = true)
    {
        var order = mapShown ? Order : OrderWithoutMap;
        // Adding the length before the modulo keeps the index non-negative: Previous of Documents
        // is (0 + 3 − 1) % 3 = 2, which is Map.
        return order[(IndexOf(order, kind) + order.Length - 1) % order.Length];
    }

    private static int IndexOf(ListViewKind[] order, ListViewKind kind)
    {
        int index = Array.IndexOf(order, kind);
        // A kind missing from the order counts as its first entry, so with the map hidden both
        // Next and Previous of Map give Pages.
        return index < 0 ? 0 : index;
    }
}
