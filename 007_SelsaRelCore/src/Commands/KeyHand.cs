/*
 * Turns chord text such as "Ctrl+Shift+K" into a canonical KeyChord and back, maps a pressed chord
 * to the chords it should also fire, and says which hand a chord falls under. TryParse splits the
 * text, resolves modifier names through Aliases, and canonicalizes the final key name. Canonical
 * folds aliases, single letters and known names to one spelling. KeyHands and KeyEquivalence look
 * names up with ordinal, case-sensitive sets, so they match only names in that canonical casing.
 * All lookup tables are static and built once when their type is first used.
 */
using System.Linq;

namespace SelsaRel.Core.Commands {

    /// <summary>The hand a key or chord falls under on the keyboard sheet.</summary>
    public enum KeyHand {
        Anywhere = 0,
        Left,
        Right,
    }

    /// <summary>The hand a key is most naturally pressed with, on a 104-key ANSI layout at the hand position.</summary>
    public static class KeyHands {
        // Everything to the left of the 6/Y-H-N seam belongs to the left hand.
        private static readonly System.Collections.Generic.HashSet<string> LeftBlock = new(System.StringComparer.Ordinal) {
            "OemTilde", "D1", "D2", "D3", "D4", "D5",
            "Tab", "Q", "W", "E", "R", "T",
            "CapsLock", "A", "S", "D", "F", "G", "OemBackslash",
            "Z", "X", "C", "V", "B", "Space",
        };

        // The main typing block right of the seam.
        private static readonly System.Collections.Generic.HashSet<string> RightTypingBlock = new(System.StringComparer.Ordinal) {
            "D6", "D7", "D8", "D9", "D0", "OemMinus", "OemPlus", "Backspace",
            "Y", "U", "I", "O", "P", "OemOpenBrackets", "OemCloseBrackets", "OemPipe",
            "H", "J", "K", "L", "OemSemicolon", "OemQuotes", "Enter",
            "N", "M", "OemComma", "OemPeriod", "OemQuestion",
        };

        /// <summary>
        /// Holds the cursor and editing keys plus the whole numpad. OfKey counts all of them as
        /// right-hand, and IsNavigationKey is true for each, including NumPad5 and Multiply.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> NavigationBlock = new(System.StringComparer.Ordinal) {
            "Insert", "Delete", "Home", "End", "PageUp", "PageDown", "Up", "Down", "Left", "Right",
            "NumPad0", "NumPad1", "NumPad2", "NumPad3", "NumPad4", "NumPad5", "NumPad6", "NumPad7", "NumPad8", "NumPad9",
            "Add", "Subtract", "Multiply", "Divide", "Decimal", "NumLock", "Clear",
        };

        // Right of the seam, but reached with the left hand when held with Ctrl or Alt.
        private static readonly System.Collections.Generic.HashSet<string> LeftReach = new(System.StringComparer.Ordinal) {
            "Y", "H", "N",
        };

        /// <summary>The hand a key is most naturally pressed with. Keys on neither side (Esc, F-keys) are <see cref="KeyHand.Anywhere"/>.</summary>
        public static KeyHand OfKey(string key) {
            // Lookups are ordinal, so a name in other casing, such as "space" or "k", matches no
            // set and falls through to Anywhere.
            System.ArgumentNullException.ThrowIfNull(key);

            // The three sets share no name, so the order of these checks never changes the result.
            if (LeftBlock.Contains(key)) return KeyHand.Left;
            if (RightTypingBlock.Contains(key) || NavigationBlock.Contains(key)) return KeyHand.Right;

            // Reached by Escape, F-keys, Pause, Apps and any name not listed, whether valid or
            // not.
            return KeyHand.Anywhere;
        }

        /// <summary>True for keys that move the insertion point or the cursor.</summary>
        public static bool IsNavigationKey(string key) => key is not null && NavigationBlock.Contains(key);

        /// <summary>The dominant hand of a full chord: the main key with its modifier, lifted to <see cref="KeyHand.Anywhere"/> when the shape is unreachable one-handed.</summary>
        public static KeyHand Of(KeyChord chord) {
            // A key with no side, or any chord holding Win, is Anywhere at once. For example,
            // Ctrl+F5 gives Anywhere because F5 is Anywhere.
            var main = OfKey(chord.Key);
            if (main == KeyHand.Anywhere || chord.Modifiers.HasFlag(KeyModifiers.Windows)) return KeyHand.Anywhere;

            // Counts only Ctrl, Alt and Shift; Win has already returned. Ctrl+Shift+K counts 2 and
            // becomes Anywhere even though K is a right-hand key.
            var modifierCount = 0;
            foreach (var modifier in new[] { KeyModifiers.Control, KeyModifiers.Alt, KeyModifiers.Shift })
                if (chord.Modifiers.HasFlag(modifier)) modifierCount++;

            // Two modifiers is beyond one-handed use, whatever the keys are.
            if (modifierCount >= 2) return KeyHand.Anywhere;

            // Only a chord with exactly one of Ctrl or Alt gets here, because two modifiers have
            // already returned. Alt+H becomes Left although H is in the right block. Shift+H stays
            // Right, since Shift alone does not trigger the reach.
            if ((chord.Modifiers & (KeyModifiers.Alt | KeyModifiers.Control)) != 0 && LeftReach.Contains(chord.Key))
                return KeyHand.Left;

            // A bare key or a single-modifier chord takes the hand of its key: Ctrl+D is Left,
            // Ctrl+Up is Right.
            return main;
        }
    }

    /// <summary>
    /// Keys that stand in for one another, so a chord that names one also fires when the other is pressed.
    /// </summary>
    public static class KeyEquivalence {
        // Numpad keys collapse onto the navigation or main-block key they stand in for.
        private static readonly System.Collections.Generic.Dictionary<string, string> Numpad = new(System.StringComparer.Ordinal) {
            ["NumPad8"] = "Up",   ["NumPad2"] = "Down", ["NumPad4"] = "Left", ["NumPad6"] = "Right",
            ["NumPad9"] = "PageUp", ["NumPad3"] = "PageDown", ["NumPad7"] = "Home", ["NumPad1"] = "End",
            ["NumPad0"] = "Insert", ["Decimal"] = "Delete",
            ["Add"] = "OemPlus", ["Subtract"] = "OemMinus",
        };

        /// <summary>The key a numpad key emulates, or <c>null</c> when it is not a stand-in.</summary>
        public static string? StandInFor(string key) => Numpad.GetValueOrDefault(key);

        /// <summary>
        /// The chord as pressed first, then the chord of the key it stands in for, then for a shifted <c>OemPlus</c>
        /// the same chord without Shift.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<KeyChord> Candidates(KeyChord pressed) {
            yield return pressed;

            var chord = pressed;
            if (Numpad.TryGetValue(pressed.Key, out var standIn)) {
                chord = new KeyChord(standIn, pressed.Modifiers);
                yield return chord;
            }

            // '+' is Shift+= on a US layout, so a shifted OemPlus also fires the unshifted chord.
            if (chord.Key is "OemPlus" && chord.Modifiers.HasFlag(KeyModifiers.Shift)) {
                // Only Shift is cleared, so Ctrl+Shift+OemPlus also yields Ctrl+OemPlus. No chord
                // yields more than three candidates.
                yield return new KeyChord(chord.Key, chord.Modifiers & ~KeyModifiers.Shift);
            }
        }
    }

    /// <summary>A keyboard key plus its modifiers, e.g. Ctrl+D or Ctrl+Shift+K.</summary>
    public readonly record struct KeyChord(string Key, KeyModifiers Modifiers) {
        // Modifier names as written in a chord, mapped to their KeyModifiers member.
        private static readonly System.Collections.Generic.Dictionary<string, string> Aliases = new(System.StringComparer.OrdinalIgnoreCase) {
            ["Ctrl"] = "Control", ["Control"] = "Control", ["Shift"] = "Shift", ["Alt"] = "Alt",
            ["Win"] = "Windows", ["Windows"] = "Windows",
        };

        /// <summary>
        /// Consulted before any other rule in Canonical, case-insensitively, so "esc", "pgdn", "="
        /// and "5" resolve here. Single digits must be listed, because the single-character rule
        /// only handles letters.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> KeyAliases = new(System.StringComparer.OrdinalIgnoreCase) {
            ["Esc"] = "Escape", ["Del"] = "Delete", ["Ins"] = "Insert", ["PgUp"] = "PageUp", ["PgDn"] = "PageDown", ["Return"] = "Enter",
            ["?"] = "OemQuestion", ["/"] = "OemQuestion", ["+"] = "OemPlus", ["="] = "OemPlus", ["-"] = "OemMinus",
            ["["] = "OemOpenBrackets", ["]"] = "OemCloseBrackets",
            ["Plus"] = "OemPlus", ["Minus"] = "OemMinus",
            ["0"] = "D0", ["1"] = "D1", ["2"] = "D2", ["3"] = "D3", ["4"] = "D4",
            ["5"] = "D5", ["6"] = "D6", ["7"] = "D7", ["8"] = "D8", ["9"] = "D9",
            ["Up"] = "Up", ["Down"] = "Down", ["Next"] = "PageDown", ["Prior"] = "PageUp",
            ["Back"] = "Backspace", ["Capital"] = "CapsLock", ["Snapshot"] = "PrintScreen",
            ["Oem1"] = "OemSemicolon", ["Oem2"] = "OemQuestion", ["Oem3"] = "OemTilde",
            ["Oem4"] = "OemOpenBrackets", ["Oem5"] = "OemPipe", ["Oem6"] = "OemCloseBrackets", ["Oem7"] = "OemQuotes", ["Oem102"] = "OemBackslash",
        };

        // Every canonical key name, matched case-insensitively so any casing folds to one spelling.
        private static readonly System.Collections.Generic.Dictionary<string, string> KnownKeys = BuildKnownKeys();

        /// <summary>
        /// Letters are not listed; Canonical handles a single letter separately. ToDictionary
        /// throws on a duplicate key under the case-insensitive comparer, so listing a name twice,
        /// even in other casing, makes the type fail to initialize.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> BuildKnownKeys() {
            var keys = new System.Collections.Generic.List<string>(System.Linq.Enumerable.Concat(
                ["Space", "Enter", "Tab", "Escape", "Backspace", "Insert", "Delete", "Home", "End", "PageUp", "PageDown",
                 "Left", "Right", "Up", "Down", "Add", "Subtract", "Multiply", "Divide", "Decimal", "Pause", "Scroll",
                 "OemQuestion", "OemPlus", "OemMinus", "OemComma", "OemPeriod", "OemSemicolon", "OemQuotes", "OemTilde",
                 "OemOpenBrackets", "OemCloseBrackets", "OemPipe", "OemBackslash",
                 "Apps", "CapsLock", "NumLock", "PrintScreen", "Clear"],
                System.Linq.Enumerable.Range(0, 10).Select(n => "D" + n)));
            // Adds NumPad0 to NumPad9, after D0 to D9 from the concatenation above.
            keys.AddRange(System.Linq.Enumerable.Range(0, 10).Select(n => "NumPad" + n));
            // Range(1, 24) yields 1 through 24, giving F1 to F24.
            keys.AddRange(System.Linq.Enumerable.Range(1, 24).Select(n => "F" + n));

            // Each name maps to itself, so a lookup in any casing returns the stored spelling:
            // "pageup" gives "PageUp".
            return keys.ToDictionary(n => n, n => n, System.StringComparer.OrdinalIgnoreCase);
        }

        // Short labels for keys whose names read poorly on screen.
        private static readonly System.Collections.Generic.Dictionary<string, string> KeyDisplay = BuildKeyDisplay();

        /// <summary>
        /// Keys here are matched ordinally, so DisplayKey finds a label only for a name in the
        /// exact casing listed.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> BuildKeyDisplay() {
            var display = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal) {
                ["OemQuestion"] = "?", ["OemPlus"] = "=", ["OemMinus"] = "-", ["OemOpenBrackets"] = "[", ["OemCloseBrackets"] = "]",
                ["OemComma"] = ",", ["OemPeriod"] = ".", ["OemSemicolon"] = ";", ["OemQuotes"] = "'", ["OemTilde"] = "`", ["OemPipe"] = "\\", ["OemBackslash"] = "\\",
                ["Add"] = "Num +", ["Subtract"] = "Num -", ["Multiply"] = "Num *", ["Divide"] = "Num /", ["Decimal"] = "Num .",
                ["Next"] = "PageDown", ["Prior"] = "PageUp", ["Back"] = "Backspace", ["Return"] = "Enter",
                ["Up"] = "↑", ["Down"] = "↓", ["Left"] = "←", ["Right"] = "→",
            };
            // Adds the digit rows: D5 reads "5" and NumPad5 reads "Num 5". Invariant culture keeps
            // the digits independent of the current culture.
            for (var n = 0; n <= 9; n++) {
                display["D" + n] = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                display["NumPad" + n] = "Num " + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            return display;
        }

        /// <summary>
        /// Matched ordinally, so "leftctrl" is not treated as a modifier key.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> ModifierKeys = new(System.StringComparer.Ordinal) {
            // Keys that are modifiers alone, which a capturer should not record as a chord's key.
            "LeftShift", "RightShift", "LeftCtrl", "RightCtrl", "LeftAlt", "RightAlt", "LWin", "RWin", "System",
        };

        /// <summary>
        /// A chord from a key name and modifiers, with the name canonicalized: a single-letter name uppercased, an alias resolved,
        /// a known key name given its canonical casing.
        /// </summary>
        public static KeyChord Of(string key, KeyModifiers modifiers = KeyModifiers.None) => new(Canonical(key), modifiers);

        /// <summary>Parses <c>Ctrl+Shift+K</c>; throws on a malformed chord.</summary>
        public static KeyChord Parse(string text) => TryParse(text, out var chord) ? chord : throw new System.FormatException($"Invalid key chord '{text}'.");

        /// <summary>
        /// Rules are tried in order: an alias, then a single letter uppercased, then a known name's
        /// casing, else the text unchanged. "k" gives "K", "f5" gives "F5", and "MediaPlay" stays
        /// as written. char.IsLetter also accepts non-ASCII letters, so "é" becomes "É". A null key
        /// throws from the dictionary lookup.
        /// </summary>
        private static string Canonical(string key) => KeyAliases.TryGetValue(key, out var canonical) ? canonical
            : key.Length == 1 && char.IsLetter(key[0]) ? char.ToUpperInvariant(key[0]).ToString()
            : KnownKeys.TryGetValue(key, out var known) ? known : key;

        /// <summary>True for the key names that are modifiers alone, e.g. <c>"LeftCtrl"</c>.</summary>
        public static bool IsModifierKey(string key) => key is not null && ModifierKeys.Contains(key);

        /// <summary>True when any modifier is held.</summary>
        public bool HasModifiers => Modifiers != KeyModifiers.None;

        /// <summary>True for a function key such as F5. Such a chord needs no modifier to be safe while typing.</summary>
        public bool IsFunctionKey => Key is ['F', .. { Length: > 0 } rest] && rest.All(char.IsAsciiDigit);

        /// <summary>Ctrl+Shift+K, the form <see cref="Parse"/> reads back.</summary>
        public override string ToString() {
            // Modifiers are always written in the order Ctrl, Alt, Shift, Win, whatever order they
            // were parsed in, so "Shift+Ctrl+K" comes back as "Ctrl+Shift+K". The key is written
            // by name, e.g. "Ctrl+OemPlus", which Parse reads back through KnownKeys.
            var parts = new System.Collections.Generic.List<string>(4);
            if (Modifiers.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(KeyModifiers.Windows)) parts.Add("Win");
            parts.Add(Key);

            return string.Join("+", parts);
        }

        /// <summary>Modifiers joined to the key label with <c>+</c>, for display; <see cref="ToString"/> stays the form <see cref="Parse"/> reads.</summary>
        public string ToDisplayString() => string.Join("+", DisplayParts());

        /// <summary>The chord's parts as separate labels, modifiers first, then the key.</summary>
        public System.Collections.Generic.IReadOnlyList<string> DisplayParts() {
            // Same modifier order as ToString; only the key becomes a label. Ctrl+OemOpenBrackets
            // gives ["Ctrl", "["].
            var parts = new System.Collections.Generic.List<string>(4);
            if (Modifiers.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(KeyModifiers.Windows)) parts.Add("Win");
            parts.Add(DisplayKey(Key));

            return parts;
        }

        /// <summary>The label a key reads as: <c>[</c> for <c>OemOpenBrackets</c>, or the name unchanged when it has none.</summary>
        public static string DisplayKey(string key) => KeyDisplay.TryGetValue(key, out var display) ? display : key;

        /// <summary>
        /// True when the chord cannot trigger while typing: it holds Ctrl, Alt or Win, or names a function key.
        /// A bare or Shift-only character key could fire while typing.
        /// </summary>
        public bool IsSafeWhileTyping
            => (Modifiers & (KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Windows)) != 0 || IsFunctionKey;

        public static bool TryParse(string text, out KeyChord chord) {
            // On failure the out value is the default chord, with a null Key and no modifiers.
            chord = default;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Split on '+' only after a non-empty segment, so "Ctrl++" names the plus key itself rather than a
            // separator followed by an empty key; a lone "+" is then the key alone, with no modifier.
            var trimmed = text.Trim();
            // Trace of "Ctrl++": the '+' at index 4 closes "Ctrl" and moves the start to 5. The
            // '+' at index 5 sits at the start and is skipped, so the tail "+" becomes the key.
            // For "++K", the segments are "+" and "K", and "+" then fails as a modifier.
            var segments = new System.Collections.Generic.List<string>();
            var segmentStart = 0;
            for (var i = 0; i < trimmed.Length; i++) {
                if (trimmed[i] != '+' || i <= segmentStart) continue;
                segments.Add(trimmed[segmentStart..i]);
                segmentStart = i + 1;
            }
            // The tail is always added, even when empty, which is how "Ctrl+" leaves an empty
            // final segment.
            segments.Add(trimmed[segmentStart..]);

            // Rejects a trailing separator such as "Ctrl+". The outer Trim has already removed
            // spaces after it.
            if (segments.Count == 0 || segments[^1].Length == 0) return false;

            var modifiers = KeyModifiers.None;
            for (var i = 0; i < segments.Count - 1; i++) {
                // Every segment before the last must be a modifier name, in any casing and any
                // order. An unknown name fails the whole parse. A repeated one, as in
                // "Ctrl+Ctrl+K", is accepted, and the OR merges it.
                if (!Aliases.TryGetValue(segments[i].Trim(), out var modifier)) return false;
                // Aliases values are parsed as KeyModifiers member names, so each value must spell
                // a member exactly.
                modifiers |= System.Enum.Parse<KeyModifiers>(modifier);
            }

            // The last segment is always the key, and Canonical keeps unknown names, so the key
            // name itself never causes failure. "Ctrl+Shift" parses with Key "Shift", and
            // "Ctrl+Foo" with Key "Foo".
            chord = new(Canonical(segments[^1].Trim()), modifiers);

            return true;
        }
    }
}
