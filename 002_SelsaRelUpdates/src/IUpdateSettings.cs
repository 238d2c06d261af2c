namespace SelsaRel.Updates;

/// <summary>
/// The update bookkeeping the desktop app keeps in its settings.
/// </summary>
public interface IUpdateSettings
{
    /// <summary>Whether this build is expected to check for updates on its own.</summary>
    bool AutoCheckForUpdates { get; set; }

    /// <summary>When the last background check happened, UTC. <c>null</c> = never.</summary>
    DateTime? LastUpdateCheckUtc { get; set; }

    /// <summary>The feed version the user last heard about — so a startup check doesn't re-announce it. <c>null</c> = nothing yet.</summary>
    string? LastNotifiedUpdateVersion { get; set; }

    /// <summary>Writes the updated document back out.</summary>
    void Save();

    /// <summary>The sequence number the feed was at the last time one of this install's checks succeeded on <paramref name="channel"/> — or 0 when it never has.</summary>
    public long GetFeedSequence(string channel) => 0;

    /// <summary>Records an accepted feed manifest's sequence number; does nothing by default.</summary>
    public void RecordFeedSequence(string channel, long sequence)
    {
    }
}
