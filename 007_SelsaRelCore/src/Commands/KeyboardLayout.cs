/*
 * Lays a command key map onto two fixed key pads for a shortcut sheet. KeyboardLayout holds the
 * static cap grids and their sizes in cap units. KeyboardSheet.Build reads a KeyMap in one pass:
 * each plain cap is paired with the command bound to its unmodified key, and every other available
 * binding is routed through SectionOf into a left, right or anywhere list. Commands the catalogue
 * lists when unbound, and which the map leaves chordless, are gathered last. The finished sheet
 * exposes only getters.
 */
namespace SelsaRel.Core.Commands;

/// <summary>
/// The <b>physical layout</b> of SelsaRel's bindings — a <em>fixed</em> keyboard: each hand
/// has its <b>own</b> pad. The left pad holds the Tab, Caps Lock and Shift rows with the
/// letter columns <c>Q…T</c>, <c>A…G</c> and <c>Z…B</c>, and <c>Space</c> below them. The
/// right pad holds minus and equals, the Insert/Home/Page Up and Delete/End/Page Down rows,
/// and the arrow keys as a T.
///
/// The model knows nothing about rendering.
/// </summary>
public static class KeyboardLayout
{
    /// <summary>
    /// The left-hand keycaps, on a section grid with the cap unit being 1
    /// (so e.g. Tab is at column 0, width 1.5). The cluster measures 7¼ units wide
    /// and 4 high.
    /// </summary>
    public static IReadOnlyList<KeyCapLayout> LeftHand { get; } =
    [
        new("Tab"      , "Tab", 0      ,0, 1.5),
        new("Q"        , "Q", 1.5    ,0),
        new("W"        , "W", 1.5+1  ,0),
        new("E"        , "E", 1.5+2  ,0),
        new("R"        , "R", 1.5+3  ,0),
        new("T"        , "T", 1.5+4  ,0),

        new("CapsLock" , "Caps", 0      ,1, 1.75),
        new("A"        , "A", 1.75   ,1),
        new("S"        , "S", 1.75+1 ,1),
        new("D"        , "D", 1.75+2 ,1),
        new("F"        , "F", 1.75+3 ,1),
        new("G"        , "G", 1.75+4 ,1),

        new("LeftShift", "Shift" ,0      ,2, 2.25, true),
        new("Z"        , "Z", 2.25   ,2),
        new("X"        , "X", 2.25+1 ,2),
        new("C"        , "C", 2.25+2 ,2),
        new("V"        , "V", 2.25+3 ,2),
        new("B"        , "B", 2.25+4 ,2),

        new("Space"    , "Space" ,2.25   ,3, 5 /* 2.25 + 5 = 7.25 */),
    ];

    /// <summary>
    /// The right-hand keycaps: a 3-wide, 6-high pad — minus and equals at the top, the
    /// Insert/Home/Page Up and Delete/End/Page Down rows below them, then a gap and the
    /// arrows as a T.
    /// </summary>
    public static IReadOnlyList<KeyCapLayout> RightHand { get; } =
    [
        new("OemMinus",  "−", 1, 0),  new("OemPlus", "=", 2, 0),

        new("Insert",    "Ins",    0, 1),  new("Home", "Home", 1, 1), new("PageUp",   "PgUp", 2, 1),
        new("Delete",    "Del",    0, 2),  new("End",  "End",  1, 2), new("PageDown", "PgDn", 2, 2),

        new("Up",        "↑", 1, 4),
        new("Left",      "←", 0, 5),  new("Down", "↓", 1, 5),  new("Right",  "→", 2, 5),
    ];

    /// <summary>The left hand's width, in cap units — 7¼, Tab/Caps column to Space's right edge.</summary>
    public const double LeftHandWidth = 7.25;

    /// <summary>The left hand's height, in cap units — four rows.</summary>
    public const double LeftHandHeight = 4;

    /// <summary>The right pad's width, in keys — 3.</summary>
    public const double RightHandWidth = 3;

    /// <summary>The right pad's height, in keys — 6.</summary>
    public const double RightHandHeight = 6;
}

/// <summary>
/// A <see cref="KeyMap"/> arranged against <see cref="KeyboardLayout"/> for drawing and
/// printing: each hand-pad's caps with their bindings, the bound chords that no plain cap
/// shows, split by hand, and the commands listed when unbound that have no chord.
/// </summary>
public sealed class KeyboardSheet
{
    /// <summary>
    /// Private, so Build is the only way to obtain a sheet; every list arrives already filtered and
    /// ordered.
    /// </summary>
    private KeyboardSheet(
        IReadOnlyList<BoundKeyCap> leftCaps,
        IReadOnlyList<BoundKeyCap> rightCaps,
        IReadOnlyList<BoundChord> leftChords,
        IReadOnlyList<BoundChord> rightChords,
        IReadOnlyList<BoundChord> anywhere,
        IReadOnlyList<CommandId> unbound)
    {
        // The lists are stored as given, with no further sorting or copying here.
        LeftCaps = leftCaps;
        RightCaps = rightCaps;
        LeftChords = leftChords;
        RightChords = rightChords;
        AnywhereChords = anywhere;
        Unbound = unbound;
    }

    /// <summary>The left-hand keycaps, with their bindings, on <see cref="KeyboardLayout.LeftHand"/>'s grid.</summary>
    public IReadOnlyList<BoundKeyCap> LeftCaps { get; }

    /// <summary>The right-hand keycaps, with their bindings, on <see cref="KeyboardLayout.RightHand"/>'s grid.</summary>
    public IReadOnlyList<BoundKeyCap> RightCaps { get; }

    /// <summary>The left-hand bindings that no plain cap shows.</summary>
    public IReadOnlyList<BoundChord> LeftChords { get; }

    /// <summary>The right-hand bindings that no plain cap shows.</summary>
    public IReadOnlyList<BoundChord> RightChords { get; }

    /// <summary>The bindings that belong to neither hand, help commands first.</summary>
    public IReadOnlyList<BoundChord> AnywhereChords { get; }

    /// <summary>The commands listed when unbound that the map binds to no chord.</summary>
    public IReadOnlyList<CommandId> Unbound { get; }

    /// <summary>The chords' display strings, joined by <c>" / "</c>.</summary>
    public static string JoinKeys(IEnumerable<KeyChord> chords) => string.Join(" / ", chords.Select(c => c.ToDisplayString()));

    /// <summary>
    /// Arranges <paramref name="map"/>: each hand's caps in their pad, in
    /// <see cref="KeyCapLayout"/> order (modifier caps included, bare), and every available
    /// bound chord that is modified or whose key has no plain cap, listed by
    /// <see cref="SectionOf"/>.
    /// </summary>
    public static KeyboardSheet Build(KeyMap map)
    {
        // A null map fails here, before the cap set or any list is built.
        ArgumentNullException.ThrowIfNull(map);
        // Keys that have a plain (non-modifier) cap on either pad
        var caps = new HashSet<string>(
            KeyboardLayout.LeftHand.Concat(KeyboardLayout.RightHand).Where(c => !c.IsModifier).Select(c => c.Key),
            StringComparer.Ordinal);
        // Buckets for bindings without a visible cap; SectionOf decides which one each binding
        // joins.
        var leftChords = new List<BoundChord>();
        var rightChords = new List<BoundChord>();
        var anywhere = new List<BoundChord>();
        // Binding order does not matter, because all three buckets are sorted before they are
        // stored.
        foreach (var (chord, command) in map.Bindings)
        {
            // Unavailable commands are dropped. So is an unmodified chord whose key has a plain
            // cap, since that binding is drawn on the cap itself by Bind. Modifier caps are kept
            // out of the cap set, so an unmodified binding on LeftShift still lands in a list.
            if (!CommandInfo.IsAvailable(command) || (!chord.HasModifiers && caps.Contains(chord.Key)))
                continue;
            // The default branch also catches any KeyHand value other than Left or Right, not only
            // Anywhere.
            switch (SectionOf(chord, command))
            {
                case KeyHand.Left: leftChords.Add(new BoundChord(chord, command)); break;
                case KeyHand.Right: rightChords.Add(new BoundChord(chord, command)); break;
                default: anywhere.Add(new BoundChord(chord, command)); break;
            }
        }
        // Caps keep the KeyboardLayout order. Hand lists are sorted by command, then by ordinal
        // chord text. Anywhere chords put commands whose category is "Help" first, then sort the
        // same way. Unbound keeps the order of CommandInfo.All.
        return new KeyboardSheet(
            KeyboardLayout.LeftHand.Select(Bind).ToList(),
            KeyboardLayout.RightHand.Select(Bind).ToList(),
            Sort(leftChords),
            Sort(rightChords),
            anywhere
                .OrderBy(b => CommandInfo.Category(b.Command) == "Help" ? 0 : 1) // help commands first
                    .ThenBy(b => b.Command)
                    .ThenBy(b => b.Chord.ToString(), StringComparer.Ordinal)
                    .ToList(),
            CommandInfo.All
                .Where(c => CommandInfo.ListedWhenUnbound(c) && map.GetChords(c).Count == 0)
                .ToList());

        // A local function so it can use map; it runs once per layout cap, in layout order.
        BoundKeyCap Bind(KeyCapLayout layout)
        {
            // A cap stays bare, with CommandId.None and no chords, when it is a modifier, when
            // nothing is bound to its exact unmodified key, or when the bound command is
            // unavailable.
            if (layout.IsModifier || !map.TryGetCommand(new KeyChord(layout.Key, KeyModifiers.None), out var command) || !CommandInfo.IsAvailable(command))
                return new BoundKeyCap(layout, CommandId.None, []); // idle caps stay bare
            // Carries all of the command's chords, modified ones and the cap's own included.
            // BoundKeyCap.OtherKeys later drops the cap's own chord.
            return new BoundKeyCap(layout, command, map.GetChords(command));
        }
    }

    /// <summary>
    /// Which hand a chord is listed under: the hand of its key (<see cref="KeyHands.Of"/>),
    /// or <see cref="KeyHand.Anywhere"/> when the command's home is
    /// <see cref="KeyHand.Anywhere"/> and the chord holds Alt or Ctrl.
    /// </summary>
    public static KeyHand SectionOf(KeyChord chord, CommandId command)
    {
        // The starting section comes from the chord's key alone.
        var hand = KeyHands.Of(chord);
        // Moves a chord into the shared list only when its command's home is Anywhere and it holds
        // Alt or Ctrl. For such a command, Ctrl plus a left-pad key goes to Anywhere, while Shift
        // plus the same key stays Left because Shift is not tested.
        if (hand != KeyHand.Anywhere && CommandInfo.Home(command) == KeyHand.Anywhere
            && (chord.Modifiers & (KeyModifiers.Alt | KeyModifiers.Control)) != 0)
        {
            return KeyHand.Anywhere;
        }
        // Chords that are already Anywhere, and chords of commands homed to a hand, keep their
        // key's hand.
        return hand;
    }

    /// <summary>
    /// The ordinal chord string breaks ties between chords of the same command, so the list order
    /// does not depend on culture.
    /// </summary>
    private static List<BoundChord> Sort(List<BoundChord> chords) =>
        chords.OrderBy(b => b.Command).ThenBy(b => b.Chord.ToString(), StringComparer.Ordinal).ToList();
}
