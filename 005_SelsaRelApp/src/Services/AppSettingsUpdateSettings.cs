/*
 * Implements the update code's settings interface over AppSettings: setters write only the
 * in-memory record, getters combine it with whatever AppSettingsStore.TryReadCurrent returns
 * through the store's merge helpers, and Save hands persistence to the supplied delegate.
 */
using SelsaRel.Core.Persistence;
using SelsaRel.Updates;

namespace SelsaRel.App.Services;

/// <summary>
/// Adapts the app's <see cref="AppSettings"/> record to the small settings interface the update
/// read model speaks. Reads merge the in-memory settings with the current settings file on disk.
/// </summary>
public sealed class AppSettingsUpdateSettings : IUpdateSettings
{
	private readonly AppSettings _settings;
	/// <summary>
	/// Called only from Save; the setters change the in-memory record and never write the file
	/// themselves.
	/// </summary>
	private readonly Action _save;

	public AppSettingsUpdateSettings(AppSettings settings, Action save)
	{
		_settings = settings ?? throw new ArgumentNullException(nameof(settings));
		_save = save ?? throw new ArgumentNullException(nameof(save));
	}

	public bool AutoCheckForUpdates
	{
		// Every read goes back to the settings file through TryReadCurrent, so a value written
		// there since this record was loaded is merged in.
		get => Merged().Auto;
		set => _settings.AutoCheckForUpdates = value;
	}

	public DateTime? LastUpdateCheckUtc
	{
		get => Merged().Checked;
		set => _settings.LastUpdateCheckUtc = value;
	}

	public string? LastNotifiedUpdateVersion
	{
		get => Merged().Version;
		set => _settings.LastNotifiedUpdateVersion = value;
	}

	/// <summary>
	/// A channel absent from both sources reads as 0.
	/// </summary>
	public long GetFeedSequence(string channel) =>
		AppSettingsStore.MergeFeedSequences(_settings, AppSettingsStore.TryReadCurrent()).GetValueOrDefault(channel);

	public void RecordFeedSequence(string channel, long sequence)
	{
		// Empty channel names and negative sequences are ignored.
		if (string.IsNullOrEmpty(channel) || sequence < 0)
			return;
		_settings.FeedSequences ??= new Dictionary<string, long>(StringComparer.Ordinal);
		// Only a higher sequence replaces the stored one: with 7 known, recording 5 keeps 7 and
		// recording 9 stores 9.
		if (!_settings.FeedSequences.TryGetValue(channel, out var known) || sequence > known)
			_settings.FeedSequences[channel] = sequence;
	}

	public void Save() => _save();

	private (bool Auto, DateTime? Checked, string? Version) Merged() =>
		AppSettingsStore.MergeUpdateSettings(_settings, AppSettingsStore.TryReadCurrent());
}
