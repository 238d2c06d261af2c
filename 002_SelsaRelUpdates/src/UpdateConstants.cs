namespace SelsaRel.Updates;

/// <summary>
/// The fixed pieces of the update seam's plumbing — the feed's home, the pack identity, and
/// the timings shared by the app and the worker.
/// </summary>
public static class UpdateConstants
{
    /// <summary>
    /// The Velopack pack id — a release's stable identity.
    /// </summary>
    public const string PackId = "Bayberry.SelsaRel";

    /// <summary>
    /// Environment override for the feed folder or any URI Velopack accepts as <c>updateUrl</c>.
    /// </summary>
    public const string FeedOverrideVariable = "SELSAREL_UPDATE_FEED";

    /// <summary>The Windows policy key that can disable automatic updates for managed machines.</summary>
    public const string PolicyKeyPath = @"SOFTWARE\Policies\Bayberry\SelsaRel";

    /// <summary>Value name under <see cref="PolicyKeyPath"/>, for <c>REG_DWORD</c>: <c>1</c> = disable automatic updating; absent or <c>0</c> = allow.</summary>
    public const string PolicyDisableUpdates = "DisableUpdates";

    /// <summary>
    /// The update channel: <c>&lt;runtimeIdentifier&gt;-v&lt;majorVersion&gt;</c>.
    /// </summary>
    public static string Channel(string runtimeIdentifier, int majorVersion) =>
        $"{runtimeIdentifier}-v{majorVersion}";

    /// <summary>
    /// The built-in feed root for <paramref name="channel"/>, with a trailing slash.
    /// </summary>
    public static Uri DefaultFeed(string channel) =>
        new("https://feed.example/selsarel/updates/" + channel + "/");

    /// <summary>How long after launch the first background check runs — never at startup itself.</summary>
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(10);

    /// <summary>How often to check for an update, measured from the last successful check.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(
        24);
}
