/*
 * Builds a searchable table of every command's shortcut rows over the given KeyMap and keeps it in
 * step with that map. The constructor orders the rows by category, refreshes and filters them, and
 * then subscribes to KeyMap.Changed. From then on, every change to the map, whether made here or
 * elsewhere, reruns RefreshRows and Refilter. Edits follow a plan-then-apply order: PlanKeyChange
 * and PlanReset only read the map to build the message or question, and ApplyKeyChange or
 * ApplyReset then change it and return the text to announce. Dispose removes the subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.Core.Commands;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// A planned restore of one command to its defaults: the message when nothing
/// would change, or the question to put to the user.
/// </summary>
public sealed record KeyReset(CommandId Command, string? Unchanged, string? Question);

/// <summary>
/// State and behaviour for the shortcuts dialog, over the key map it is given.
/// Plain C#, no WPF types, so it can be tested on its own.
/// </summary>
public sealed class ShortcutsViewModel : ObservableObject, IDisposable
{
    private readonly IReadOnlyList<ShortcutRow> _rows;
    /// <summary>
    /// Built once and read as the reference for row refresh, IsDefault, PlanReset, ApplyReset and
    /// ResetToDefaults.
    /// </summary>
    private readonly KeyMap _defaults = KeyMap.CreateDefault();
    private ShortcutRow? _selectedRow;
    /// <summary>
    /// Always 0 or 1, because the SelectedSlot setter clamps every value into that range.
    /// </summary>
    private int _selectedSlot;
    private bool _disposed;

    public ShortcutsViewModel(KeyMap keyMap)
    {
        ArgumentNullException.ThrowIfNull(keyMap);
        KeyMap = keyMap;
        // OrderBy is stable, so commands keep their CommandInfo.All order within a category, and
        // categories missing from CommandInfo.Categories sort last.
        _rows = CommandInfo.All
            .OrderBy(c => IndexOf(CommandInfo.Category(c)))
            .Select(c => new ShortcutRow(c))
            .ToList();
        // RefreshRows also sets IsDefault; Refilter then fills VisibleRows and, with nothing
        // selected yet, selects the first row.
        RefreshRows();
        Refilter();
        // Subscribed last, once the state is built; Dispose removes this handler.
        keyMap.Changed += OnKeyMapChanged;
    }

    /// <summary>The key map the dialog edits.</summary>
    public KeyMap KeyMap { get; }

    public IReadOnlyList<ShortcutRow> Rows => _rows;

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // Null is stored as "", so Refilter's Trim never sees null, and Refilter runs only when
        // the text actually changed.
        set { if (SetProperty(ref _searchText, value ?? "")) Refilter(); }
    }

    private IReadOnlyList<ShortcutRow> _visibleRows = [];
    /// <summary>The rows the search field leaves.</summary>
    public IReadOnlyList<ShortcutRow> VisibleRows
    {
        get => _visibleRows;
        private set
        {
            // HasNoResults is computed, so its change is raised here. When an empty search hands
            // back the same _rows instance, SetProperty sees no change and raises nothing.
            if (SetProperty(ref _visibleRows, value))
                OnPropertyChanged(nameof(HasNoResults));
        }
    }

    /// <summary>Whether the filters left nothing, for the empty state.</summary>
    public bool HasNoResults => VisibleRows.Count == 0;

    public ShortcutRow? SelectedRow
    {
        get => _selectedRow;
        set => SetProperty(ref _selectedRow, value);
    }

    public int SelectedSlot
    {
        get => _selectedSlot;
        set
        {
            // The value is clamped first, so setting 5 stores 1; if the clamped value equals the
            // current one, the dependent properties are not raised.
            if (!SetProperty(ref _selectedSlot, Math.Clamp(value, 0, 1)))
                return;
            OnPropertyChanged(nameof(IsSecondSlot));
            OnPropertyChanged(nameof(SelectedSlotStatus));
            OnPropertyChanged(nameof(SelectedSlotAnnouncement));
        }
    }

    /// <summary>Whether the selected chip is the second-key column.</summary>
    public bool IsSecondSlot => SelectedSlot == 1;

    /// <summary>The status line under the table.</summary>
    public string SelectedSlotStatus
        => IsSecondSlot ? "Enter changes the second key" : "Enter changes the key";

    /// <summary>For a screen reader, naming the column rather than the chip alone.</summary>
    public string SelectedSlotAnnouncement
        => IsSecondSlot ? "Second key column: Enter changes the second key." : "Key column: Enter changes the key.";

    /// <summary>Whether the map is unmodified, so the page Reset button can disable.</summary>
    public bool IsDefault { get; private set; }

    /// <summary>
    /// The slot a captured chord goes into for this command: the requested
    /// one, or one before it when the second key has no key to sit on.
    /// </summary>
    public int TargetSlot(CommandId command, int slot)
        => Math.Min(Math.Clamp(slot, 0, 1), KeyMap.GetChords(command).Count);

    /// <summary>Move through the visible rows.</summary>
    public void MoveSelection(int delta)
    {
        if (VisibleRows.Count == 0)
            return;
        // A selected row that the filter hides counts as -1, so moving down starts at the first
        // row and moving up at the last. Otherwise the index is clamped at both ends: with 3 rows,
        // index 2 and delta +1, the selection stays on row 2.
        var index = SelectedRow is null ? -1 : IndexOfRow(SelectedRow);
        index = index < 0
            ? (delta > 0 ? 0 : VisibleRows.Count - 1)
            : Math.Clamp(index + delta, 0, VisibleRows.Count - 1);
        SelectedRow = VisibleRows[index];
    }

    /// <summary>
    /// Which other command holds a chord.
    /// </summary>
    /// <returns>The command currently holding the chord, or None if unclaimed.</returns>
    public CommandId OwnerOf(KeyChord chord, CommandId command)
    {
        // A chord the command already holds itself counts as None, so callers treat the command's
        // own chords as free.
        return KeyMap.TryGetCommand(chord, out var owner) && owner != command
            ? owner
            : CommandId.None;
    }

    /// <summary>
    /// The stand-in that would stop resolving once this command owns the
    /// chord: the command it currently resolves to, and the chord it answers
    /// as.
    /// </summary>
    public (KeyChord Chord, CommandId Command)? StandInLostBy(KeyChord chord, CommandId command)
    {
        // Returns null when the chord is bound directly, when nothing resolves it, when it
        // resolves only as itself, or when it already reaches this command. Otherwise it returns
        // the chord it resolves through and the command it reaches.
        if (KeyMap.TryGetCommand(chord, out _)
            || !KeyMap.TryResolve(chord, out var target, out var standIn)
            || standIn == chord || target == command)
            return null;
        return (standIn, target);
    }

    /// <summary>
    /// Plan an edit of a command's key in one column (a null chord clears the
    /// slot) without changing anything. The chord may be held by another
    /// command (the dialog asks, then calls <see cref="ApplyKeyChange"/>).
    /// </summary>
    public KeyChange PlanKeyChange(CommandId command, int slot, KeyChord? chord)
    {
        // Any slot outside 0 and 1 is treated as the nearest of the two.
        slot = Math.Clamp(slot, 0, 1);
        var name = CommandInfo.DisplayName(command);
        var chords = KeyMap.GetChords(command);

        if (chord is not { } c)
        {
            // Clearing a filled slot returns no message, so the apply step removes it. Clearing an
            // empty slot returns only a message: with one chord and slot 1, 1 < 1 fails, so the
            // message is "has no second key."
            var empty = slot < chords.Count
                ? null
                : (slot == 0 ? name + " has no shortcut." : name + " has no second key.");
            return new KeyChange(command, slot, null, empty, CommandId.None, null, "");
        }

        var display = c.ToDisplayString();
        var index = IndexOf(chords, c);
        // The command already has the chord when it sits in the requested slot, or anywhere when
        // the requested slot is past the end. With chords [A] and A asked for slot 1, index 0 and
        // 1 >= 1, so nothing changes.
        if (index == slot || (index >= 0 && slot >= chords.Count))
        {
            // Index 1 reads " as its second key"; index 0 with slot 1 reads " as its key"; index 0
            // with slot 0 adds nothing.
            var place = index == 1 ? " as its second key" : (slot == 0 ? "" : " as its key");
            return new KeyChange(command, slot, c, $"{name} already has {display}{place}.",
                CommandId.None, null, "");
        }
        // The chord is in the command's other filled slot, so this is a plain change with no
        // message and no question.
        if (index >= 0)
            return new KeyChange(command, slot, c, null, CommandId.None, null, "");

        // Into the second-key column of a command with no key: the key goes
        // into the first column and the user is told.
        var target = TargetSlot(command, slot);
        // target < slot only when slot 1 is asked for and the command has no chords. This text
        // travels as the last argument, read back as Note when the change is applied.
        var moved = target < slot ? $" A second key needs a key first, so {display} is its key." : "";

        var taken = OwnerOf(c, command);
        string? prompt = null;
        if (taken != CommandId.None)
        {
            var owner = CommandInfo.DisplayName(taken);
            // What the owner keeps once it loses c, in its own order, so the question can name it.
            var left = KeyMap.GetChords(taken).Where(k => k != c).ToList();
            var after = left.Count == 0 ? owner + " will have no shortcut."
                : owner + " keeps " + string.Join(", ", left.Select(k => k.ToDisplayString())) + ".";
            var to = target == 1 ? $"Give it to {name} as its second key instead?" : $"Give it to {name} instead?";
            prompt = $"{display} is used by {owner}. {to} {after}";
        }
        else if (StandInLostBy(c, command) is { } standIn)
        {
            // The resolve-through loss is checked only when no command holds the chord, and it is
            // told in the note rather than asked about.
            moved += $" {display} no longer works as {standIn.Chord.ToDisplayString()} " +
                $"({CommandInfo.DisplayName(standIn.Command)}).";
        }
        // The stored slot is the target, not the one requested; taken and prompt tell the dialog
        // whether to ask before applying.
        return new KeyChange(command, target, c, null, taken, prompt, moved);
    }

    /// <summary>Carry out a pending edit; returns the announcement for it.</summary>
    public string ApplyKeyChange(KeyChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // A plan that carries a message changes nothing and returns that message.
        if (change.Unchanged is { } unchanged)
            return unchanged;
        var name = CommandInfo.DisplayName(change.Command);
        if (change.Chord is null)
        {
            // The cleared chord is read first, for the announcement. This indexes the slot, which
            // is valid because PlanKeyChange gives an empty slot an Unchanged message and so
            // returns before this point.
            var removed = KeyMap.GetChords(change.Command)[change.Slot];
            var was = removed.ToDisplayString();
            KeyMap.SetKey(change.Command, change.Slot, null);
            if (change.Slot == 1)
                return $"{name}: second key {was} removed.";
            // If the command still has a chord after its first key is cleared, that chord is named
            // as its key.
            return KeyMap.ChordFor(change.Command) is { } firstOnly
                ? $"{name}: {was} removed; {firstOnly.ToDisplayString()} is its key now."
                : $"{name} has no shortcut now.";
        }
        var chord = change.Chord.Value;
        // Read before SetKey so the old chord in the slot can be reported.
        var before = KeyMap.GetChords(change.Command);
        var holder = OwnerOf(chord, change.Command);
        // The holder's first chord before the change; when that was the chord taken, its new first
        // key is announced.
        var ownerBefore = holder == CommandId.None ? (KeyChord?)null : KeyMap.ChordFor(holder);
        var taken = KeyMap.SetKey(change.Command, change.Slot, chord);
        var after = KeyMap.GetChords(change.Command);
        // A chord that left the slot and no longer appears anywhere is reported as removed; one
        // that only moved columns is not mentioned.
        var replaced = change.Slot < before.Count && !after.Contains(before[change.Slot])
            ? $" {before[change.Slot].ToDisplayString()} removed." : "";
        var moved = "";
        if (taken != CommandId.None)
        {
            var ownerName = CommandInfo.DisplayName(taken);
            moved = ownerBefore == chord && KeyMap.ChordFor(taken) is { } other
                ? $" {ownerName} gave it up; {other.ToDisplayString()} is its key now."
                : $" {ownerName} gave it up.";
        }
        return $"{name}: {ShortcutRow.Describe(after)}.{replaced}{moved}{change.Note}";
    }

    /// <summary>
    /// Plan restoring one command to its defaults without changing anything.
    /// Default chords another command now holds are named in the question,
    /// with what each such command keeps.
    /// </summary>
    public KeyReset PlanReset(CommandId command)
    {
        var name = CommandInfo.DisplayName(command);
        var defaults = _defaults.GetChords(command);
        // Only an exact match, in order, counts as default, so the same chords in swapped slots
        // still call for a reset.
        if (KeyMap.GetChords(command).SequenceEqual(defaults))
            return new KeyReset(command, defaults.Count == 0
                ? name + " has no shortcut, as by default."
                : name + " already has its default " + Keys(defaults.Count) + ".", null);
        var wanted = TakenBy(command, defaults);
        // No default chord is held elsewhere, so this is a plain reset with neither message nor
        // question.
        if (wanted.Count == 0)
            return new KeyReset(command, null, null);
        var taking = wanted.Select(t => t.Chord.ToDisplayString() +
            " is used by " + CommandInfo.DisplayName(t.Owner) + ".");
        var left = wanted.Select(t => t.Owner).Distinct().Select(owner =>
        {
            // Each owner keeps only the chords that are not among the defaults. If it holds [A, B]
            // and A is a default, it keeps B.
            var kept = KeyMap.GetChords(owner).Where(k => !defaults.Contains(k)).ToList();
            var ownerName = CommandInfo.DisplayName(owner);
            return kept.Count == 0
                ? ownerName + " will have no shortcut."
                : ownerName + " keeps " + string.Join(", ", kept.Select(k => k.ToDisplayString())) + ".";
        });
        // The taken chords come first, then the question, then what each distinct owner keeps.
        return new KeyReset(command, null,
            $"{string.Join(" ", taking)} Give {name} its default {Keys(defaults.Count)} again? {string.Join(" ", left)}");
    }

    /// <summary>Carry out a pending reset; returns the announcement for it.</summary>
    public string ApplyReset(CommandId command)
    {
        var name = CommandInfo.DisplayName(command);
        var defaults = _defaults.GetChords(command);
        // Read before ResetKeys, since afterwards the defaults belong to this command and OwnerOf
        // would list nothing.
        var wanted = TakenBy(command, defaults);
        KeyMap.ResetKeys(command, _defaults);
        // Chords taken from one owner are joined into a single sentence, such as " X gave up A and
        // B."
        var taken = string.Concat(wanted.GroupBy(t => t.Owner).Select(g =>
            $" {CommandInfo.DisplayName(g.Key)} gave up {string.Join(" and ", g.Select(t => t.Chord.ToDisplayString()))}."));
        return defaults.Count == 0
            ? name + " has no shortcut again, as by default."
            : $"{name}: {ShortcutRow.Describe(defaults)} again (the default).{taken}";
    }

    /// <summary>Restore every command to its default.</summary>
    public void ResetToDefaults() => KeyMap.CopyFrom(_defaults);

    /// <summary>
    /// The chords in the list that another command holds, with that command,
    /// in chord order.
    /// </summary>
    private List<(KeyChord Chord, CommandId Owner)> TakenBy(CommandId command, IReadOnlyList<KeyChord> chords)
        => chords.Select(c => (Chord: c, Owner: OwnerOf(c, command)))
            .Where(t => t.Owner != CommandId.None).ToList();

    private static string Keys(int count) => count == 1 ? "key" : "keys";

    /// <summary>The index of <paramref name="chord"/> among the keys, or -1.</summary>
    private static int IndexOf(IReadOnlyList<KeyChord> keys, KeyChord chord)
    {
        // Returns the first match, by chord equality.
        for (var i = 0; i < keys.Count; i++)
            if (keys[i] == chord)
                return i;
        return -1;
    }

    public void Dispose()
    {
        // Calling Dispose again does nothing, so the handler is removed only once.
        if (_disposed)
            return;
        _disposed = true;
        KeyMap.Changed -= OnKeyMapChanged;
    }

    /// <summary>
    /// Runs on every map change, including those made by the apply methods and by ResetToDefaults.
    /// </summary>
    private void OnKeyMapChanged(object? sender, EventArgs e)
    {
        RefreshRows();
        Refilter();
    }

    private void RefreshRows()
    {
        foreach (var row in _rows)
            row.Refresh(KeyMap, _defaults);
        // The map is default when it has no overrides against the defaults.
        IsDefault = KeyMap.ToOverrides(_defaults).Count == 0;
        OnPropertyChanged(nameof(IsDefault));
    }

    /// <summary>
    /// A search with '+' that parses as a chord matches the rows holding that
    /// chord; otherwise the search terms are matched against each row.
    /// </summary>
    private void Refilter()
    {
        // Captured before VisibleRows changes so the selection can survive the filter.
        var selected = SelectedRow;
        var query = _searchText.Trim();
        IReadOnlyList<ShortcutRow>? rows = null;
        // A chord search runs only when the query contains '+' and parses. If no row holds the
        // chord, it falls back to matching the text as terms.
        if (query.Contains('+') && KeyChord.TryParse(query, out var chord))
        {
            var byChord = _rows.Where(r => r.HasChord(chord)).ToList();
            if (byChord.Count > 0)
                rows = byChord;
        }
        if (rows is null)
        {
            // Splitting on spaces and dropping empty entries means a blank query yields no terms
            // and shows every row.
            var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            rows = terms.Length == 0
                ? _rows
                : _rows.Where(r => r.Matches(terms)).ToList();
        }
        VisibleRows = rows;
        // The previous selection is kept if it is still visible; otherwise the first visible row
        // is selected, or null when there is none.
        SelectedRow = selected is not null && rows.Contains(selected) ? selected : rows.FirstOrDefault();
    }

    private int IndexOfRow(ShortcutRow row)
    {
        // Rows are matched by reference, not by value.
        for (var i = 0; i < VisibleRows.Count; i++)
            if (ReferenceEquals(VisibleRows[i], row))
                return i;
        return -1;
    }

    private static int IndexOf(string category)
    {
        // If a category is listed twice, the last position wins; an unlisted category gets
        // int.MaxValue, so it sorts after every listed one.
        var index = -1;
        for (var i = 0; i < CommandInfo.Categories.Count; i++)
            if (CommandInfo.Categories[i] == category)
                index = i;
        return index >= 0 ? index : int.MaxValue;
    }
}
