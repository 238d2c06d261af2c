/*
 * Checks KeyMap's default bindings and chord lookup, then the round trip of user changes through
 * KeyMapFile.Write and Read. The entries of a file read back are applied on top of the defaults,
 * and unknown commands, malformed chords and bad JSON come back as error lines rather than
 * exceptions.
 */
using SelsaRel.Core.Commands;
using SelsaRel.Core.Persistence;

namespace SelsaRel.Tests.Core;

public sealed class KeyMapTests
{
    /// <summary>
    /// A command's chords as text, in binding order.
    /// </summary>
    private static string[] Keys(KeyMap map, CommandId command) => map.GetChords(command).Select(c => c.ToString()).ToArray();

    [Fact]
    public void DefaultMapBindsEachChordOnceAndTypedChordsResolve()
    {
        var map = KeyMap.CreateDefault();

        // The number of bindings equals the sum of chords over all commands, so no binding is
        // counted under two commands.
        Assert.Equal(map.Bindings.Count, Enum.GetValues<CommandId>().Sum(c => map.GetChords(c).Count));
        // A command has chords exactly when CommandInfo says it has a default key.
        Assert.All(Enum.GetValues<CommandId>(), c => Assert.Equal(CommandInfo.HasDefaultKey(c), map.GetChords(c).Count > 0));
        Assert.True(map.TryResolve(KeyChord.Parse("shift+ctrl+s"), out var command));
        Assert.Equal(CommandId.SaveProjectAs, command);
        // A numpad key stands in for the navigation key it emulates.
        Assert.True(map.TryResolve(KeyChord.Parse("NumPad2"), out command, out var bound));
        Assert.Equal((CommandId.NextDocument, "Down"), (command, bound.ToString()));
    }

    [Fact]
    public void OverridesFileWrittenAndReadBackRebindsCommands()
    {
        var map = KeyMap.CreateDefault();
        // D already belongs to MarkDocument; putting it in Undo's second slot moves it there and
        // returns the command that lost it.
        Assert.Equal(CommandId.MarkDocument, map.SetKey(CommandId.Undo, 1, KeyChord.Parse("D")));
        // A null chord clears the slot, leaving ZoomIn with no key.
        map.SetKey(CommandId.ZoomIn, 0, null);
        map.SetKey(CommandId.NextPage, 0, KeyChord.Parse("Ctrl+J"));

        var errors = new List<string>();
        // legacy comes back false for a file that Write has just produced.
        var read = KeyMapFile.Read(KeyMapFile.Write(map), errors, out var legacy);

        Assert.Empty(errors);
        Assert.False(legacy);
        Assert.Equal(["Ctrl+Z", "D"], Keys(read, CommandId.Undo));
        Assert.Equal(["Space"], Keys(read, CommandId.MarkDocument));
        Assert.Equal(["Ctrl+J"], Keys(read, CommandId.NextPage));
        Assert.Empty(read.GetChords(CommandId.ZoomIn));
        // The map read back has no differences from the one that was written.
        Assert.Empty(read.ToOverrides(map));
    }

    [Fact]
    public void UnknownCommandsAndMalformedChordsComeBackAsErrorLines()
    {
        var errors = new List<string>();
        // The unknown command and the incomplete chord 'Ctrl+' each give an error, in file order,
        // while the valid entry adds Ctrl+K after NextPage's default Right.
        var map = KeyMapFile.Read("""{ "Ctrl+J": "Frobnicate", "Ctrl+": "NextPage", "Ctrl+K": "NextPage" }""", errors, out _);

        Assert.Equal(2, errors.Count);
        Assert.Contains("Frobnicate", errors[0]);
        Assert.Contains("'Ctrl+'", errors[1]);
        Assert.Equal(["Right", "Ctrl+K"], Keys(map, CommandId.NextPage));

        errors.Clear();
        // Unreadable JSON gives one error and a map equal to the defaults.
        map = KeyMapFile.Read("{ not json", errors, out _);
        Assert.Single(errors);
        Assert.Empty(map.ToOverrides(KeyMap.CreateDefault()));
    }
}
