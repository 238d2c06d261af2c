/*
 * Builds tooltips by joining CommandInfo's display name for the current naming mode with
 * KeyGestureLookup's gesture text, and raises the indexer change both from the key map's Changed
 * event and from IsSplitName.
 */
using System.ComponentModel;

using SelsaRel.Core.Commands;

namespace SelsaRel.App.ViewModels;

/// <summary>
/// A command's tooltip — its display name for the current naming mode and its current key gesture in
/// parentheses. Raises PropertyChanged("Item[]") when a shortcut is reassigned OR the naming mode changes,
/// WPF's one way to say "re-read yourself" to an indexer binding.
/// </summary>
public sealed class CommandTooltipLookup : INotifyPropertyChanged
{
	private readonly KeyMap _keyMap;
	private bool _isSplitName;

	public CommandTooltipLookup(KeyMap keyMap)
	{
		_keyMap = keyMap ?? throw new ArgumentNullException(nameof(keyMap));
		_keyMap.Changed += (_, _) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// The active naming mode — flipping it re-reads every tooltip, since command names depend on it.
	/// </summary>
	public bool IsSplitName
	{
		get => _isSplitName;
		set
		{
			// Setting the same value raises nothing, so bindings are not re-read for no change.
			if (_isSplitName == value)
				return;
			_isSplitName = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
		}
	}

	public string this[string commandName]
	{
		get
		{
			// An unknown name comes back unchanged as its own tooltip, unlike KeyGestureLookup,
			// which gives an empty string.
			if (!Enum.TryParse<CommandId>(commandName, out var command))
				return commandName;
			var gesture = KeyGestureLookup.Describe(_keyMap, command);
			var name = CommandInfo.DisplayName(command, _isSplitName);
			// With a gesture such as Alt+Ctrl+U the tooltip reads "Name (Alt+Ctrl+U)"; with none
			// it is the bare display name and no empty parentheses.
			return gesture.Length == 0 ? name : $"{name} ({gesture})";
		}
	}
}
