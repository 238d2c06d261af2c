/*
 * Which chord runs which command. Each chord belongs to at most one command; each command keeps
 * its chords in order, the first being its key (the one menus show) and the next its second key.
 * Binding a chord to a command takes it from its owner and makes it the command's last key;
 * binding it to None unbinds it. The overrides a key-map file stores are the entries that turn
 * the default map into this one, applied in order.
 */
using System.Text;
using System.Text.Json;
using SelsaRel.Core.Persistence;

namespace SelsaRel.Core.Commands;

/// <summary>The bindings of key chords to commands, with change notification for the app.</summary>
public sealed class KeyMap
{
    private readonly Dictionary<KeyChord, CommandId> _owners = [];
    private readonly Dictionary<CommandId, List<KeyChord>> _chords = [];

    /// <summary>Raised after any change to the bindings.</summary>
    public event EventHandler? Changed;

    /// <summary>Every bound chord with its command.</summary>
    public IReadOnlyDictionary<KeyChord, CommandId> Bindings => _owners;

    /// <summary>The current default keys: the v3 ones, but the note has no key and the previous list view takes Shift+Tab.</summary>
    public static KeyMap CreateDefault()
    {
        var map = KeyMapFile.CreateV3Default();
        map.Bind(CommandId.None, "W");
        map.Bind(CommandId.PreviousListView, "Shift+Tab");
        return map;
    }

    /// <summary>Binds each chord, parsed from its text, to the command in turn; <see cref="CommandId.None"/> unbinds them.</summary>
    public void Bind(CommandId command, params string[] chords)
    {
        foreach (var text in chords)
            Assign(KeyChord.Parse(text), command);
        OnChanged();
    }

    /// <summary>The command's chords, its key first; empty when it has none.</summary>
    public IReadOnlyList<KeyChord> GetChords(CommandId command)
        => _chords.TryGetValue(command, out var list) ? [.. list] : [];

    /// <summary>The command's key (its first chord), or null when it has none.</summary>
    public KeyChord? ChordFor(CommandId command)
        => _chords.TryGetValue(command, out var list) && list.Count > 0 ? list[0] : null;

    /// <summary>The command bound to exactly this chord.</summary>
    public bool TryGetCommand(KeyChord chord, out CommandId command) => _owners.TryGetValue(chord, out command);

    /// <summary>The command a pressed chord runs, through its stand-ins (<see cref="KeyEquivalence.Candidates"/>).</summary>
    public bool TryResolve(KeyChord pressed, out CommandId command) => TryResolve(pressed, out command, out _);

    /// <summary>The command a pressed chord runs, and the chord as the map binds it.</summary>
    public bool TryResolve(KeyChord pressed, out CommandId command, out KeyChord bound)
    {
        foreach (var candidate in KeyEquivalence.Candidates(pressed))
        {
            if (_owners.TryGetValue(candidate, out command))
            {
                bound = candidate;
                return true;
            }
        }
        command = CommandId.None;
        bound = default;
        return false;
    }

    /// <summary>
    /// Puts a chord into the command's key (slot 0) or second key (slot 1), or clears that slot
    /// when <paramref name="chord"/> is null. A chord the command holds in its other slot swaps
    /// places; one in the slot is replaced. Returns the command the chord was taken from, or
    /// <see cref="CommandId.None"/>.
    /// </summary>
    public CommandId SetKey(CommandId command, int slot, KeyChord? chord)
    {
        var list = ListOf(command);
        var taken = CommandId.None;
        if (chord is not { } c)
        {
            if (slot < list.Count) Unbind(list[slot]);
        }
        else if (list.IndexOf(c) is var index and >= 0)
        {
            if (slot < list.Count) (list[index], list[slot]) = (list[slot], list[index]);
        }
        else
        {
            if (_owners.TryGetValue(c, out var owner))
            {
                taken = owner;
                Unbind(c);
            }
            if (slot < list.Count)
            {
                _owners.Remove(list[slot]);
                list[slot] = c;
            }
            else
            {
                list.Add(c);
            }
            _owners[c] = command;
        }
        OnChanged();
        return taken;
    }

    /// <summary>Gives the command its default chords again, taking them from their owners; its other chords are unbound.</summary>
    public void ResetKeys(CommandId command, KeyMap defaults)
    {
        ArgumentNullException.ThrowIfNull(defaults);
        foreach (var chord in GetChords(command))
            Unbind(chord);
        foreach (var chord in defaults.GetChords(command))
            Assign(chord, command);
        OnChanged();
    }

    /// <summary>Makes this map's bindings those of <paramref name="other"/>.</summary>
    public void CopyFrom(KeyMap other)
    {
        ArgumentNullException.ThrowIfNull(other);
        _owners.Clear();
        _chords.Clear();
        foreach (var (command, chords) in other._chords)
            foreach (var chord in chords)
                Assign(chord, command);
        OnChanged();
    }

    /// <summary>
    /// The entries that turn <paramref name="defaults"/> into this map when applied in order:
    /// first the default chords this map leaves unbound, then all chords of each command whose
    /// keys differ from its defaults.
    /// </summary>
    public IReadOnlyList<KeyValuePair<KeyChord, CommandId>> ToOverrides(KeyMap defaults)
    {
        ArgumentNullException.ThrowIfNull(defaults);
        var entries = new List<KeyValuePair<KeyChord, CommandId>>();
        foreach (var command in Enum.GetValues<CommandId>())
            foreach (var chord in defaults.GetChords(command).Where(c => !_owners.ContainsKey(c)))
                entries.Add(new(chord, CommandId.None));
        foreach (var command in Enum.GetValues<CommandId>())
        {
            var chords = GetChords(command);
            if (!chords.SequenceEqual(defaults.GetChords(command)))
                entries.AddRange(chords.Select(c => new KeyValuePair<KeyChord, CommandId>(c, command)));
        }
        return entries;
    }

    /// <summary>The <see cref="ToOverrides"/> entries as the JSON object a key-map file holds.</summary>
    public string ToOverridesJson(KeyMap defaults)
    {
        var entries = ToOverrides(defaults);
        if (entries.Count == 0) return "{}";
        var text = new StringBuilder("{\n");
        for (var i = 0; i < entries.Count; i++)
        {
            text.Append("  ").Append(JsonSerializer.Serialize(entries[i].Key.ToString()))
                .Append(": \"").Append(entries[i].Value).Append('"')
                .Append(i < entries.Count - 1 ? ",\n" : "\n");
        }
        return text.Append('}').ToString();
    }

    /// <summary>Applies entries in order: each makes its chord the command's last key, or unbinds it for None.</summary>
    public void ApplyOverrides(IEnumerable<KeyValuePair<KeyChord, CommandId>> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        foreach (var (chord, command) in entries)
            Assign(chord, command);
        OnChanged();
    }

    /// <summary>
    /// The entries of a key-map file's JSON object (comments allowed), in file order. A chord that
    /// doesn't parse, a name that is no command, or text that is no JSON object adds a line to
    /// <paramref name="errors"/> instead of an entry.
    /// </summary>
    public static List<KeyValuePair<KeyChord, CommandId>> ParseOverrides(string text, List<string>? errors)
    {
        ArgumentNullException.ThrowIfNull(text);
        var entries = new List<KeyValuePair<KeyChord, CommandId>>();
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                errors?.Add("The key map is not a JSON object of chords and commands.");
                return entries;
            }
            foreach (var property in document.RootElement.EnumerateObject())
            {
                var name = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null;
                if (!KeyChord.TryParse(property.Name, out var chord))
                    errors?.Add($"'{property.Name}' is not a key chord, so the entry was skipped.");
                else if (name is null || !Enum.GetNames<CommandId>().Contains(name))
                    errors?.Add($"'{property.Name}': '{property.Value}' is not a command, so the entry was skipped.");
                else
                    entries.Add(new(chord, Enum.Parse<CommandId>(name)));
            }
        }
        catch (JsonException ex)
        {
            errors?.Add("The key map is not valid JSON: " + ex.Message);
        }
        return entries;
    }

    /// <summary>The entries whose command the program offers (or that unbind); each other entry adds its reason to <paramref name="errors"/>.</summary>
    public static List<KeyValuePair<KeyChord, CommandId>> SkipUnavailable(IEnumerable<KeyValuePair<KeyChord, CommandId>> entries, List<string>? errors)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var kept = new List<KeyValuePair<KeyChord, CommandId>>();
        foreach (var entry in entries)
        {
            if (entry.Value == CommandId.None || CommandInfo.IsAvailable(entry.Value))
                kept.Add(entry);
            else
                errors?.Add($"'{entry.Key}': {CommandInfo.UnavailableReason(entry.Value)}, so the entry was skipped.");
        }
        return kept;
    }

    private List<KeyChord> ListOf(CommandId command)
    {
        if (!_chords.TryGetValue(command, out var list))
            _chords[command] = list = [];
        return list;
    }

    // Takes the chord from its owner and makes it the command's last key; None only unbinds it.
    private void Assign(KeyChord chord, CommandId command)
    {
        Unbind(chord);
        if (command == CommandId.None) return;
        ListOf(command).Add(chord);
        _owners[chord] = command;
    }

    private void Unbind(KeyChord chord)
    {
        if (_owners.Remove(chord, out var owner))
            _chords[owner].Remove(chord);
    }

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
