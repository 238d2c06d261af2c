/*
 * Turns the Core key map into menu text: the indexer parses a command name into a CommandId and
 * formats its chord, while the constructor's subscription to the map's Changed event makes every
 * indexer binding re-read at once.
 */
using System.ComponentModel;

using SelsaRel.Core.Commands;

namespace SelsaRel.App.ViewModels;

/// <summary>
/// The display text of every command's current key gesture — "Alt+Ctrl+U" — for menu rows.
/// A dictionary-shaped source over the Core <see cref="KeyMap"/>, since WPF bindings consume
/// indexers more comfortably than a method call with a constant argument — and it raises
/// PropertyChanged("Item[]") on every map change, which is exactly how a binding to an indexer refreshes. An unassigned command reads as an empty string.
/// </summary>
public sealed class KeyGestureLookup : INotifyPropertyChanged
{
	private readonly KeyMap _keyMap;

	public KeyGestureLookup(KeyMap keyMap)
	{
		_keyMap = keyMap ?? throw new ArgumentNullException(nameof(keyMap));
		// The map's event now holds a reference to this lookup, so the lookup stays alive as long
		// as the map does.
		_keyMap.Changed += (_, _) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// A name that is not a CommandId member also reads as empty, so a mistyped binding key shows
	/// no gesture instead of failing.
	/// </summary>
	public string this[string commandName] => Enum.TryParse<CommandId>(commandName, out var command) ? Describe(_keyMap, command) : "";

	/// <summary>
	/// Shared with CommandTooltipLookup so menus and tooltips format a gesture the same way; a
	/// command without a chord gives an empty string.
	/// </summary>
	public static string Describe(KeyMap keyMap, CommandId command) => keyMap.ChordFor(command)?.ToDisplayString() ?? "";
}
