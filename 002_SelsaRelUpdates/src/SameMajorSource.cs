/*
 * Wraps another Velopack update source and rewrites what it lists: only assets of this packId and
 * channel, with file names free of path and drive characters, of the running major version, and
 * prereleases only when allowed, are passed on. The highest full release of a later major line is
 * recorded per check in IgnoredVersion, which the engine resets with BeginCheck before a check and
 * reads after it. Parse failures of the inner feed become MalformedFeed errors, and package
 * downloads go through the inner source within a size limit taken from the advertised asset size.
 */
using System.Threading;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace SelsaRel.Updates;

/// <summary>
/// Makes Velopack stay on the running build's major version: a release of a
/// later major line is left out of the feed, and its version is kept on
/// <see cref="IgnoredVersion"/>, filled once the feed is listed.
///
/// Anything that isn't an update for this app is left out here too: assets of
/// other apps or channels, and pre-releases on a release build.
/// </summary>
/// <param name="inner">The fetcher underneath (for example a simple web source).</param>
/// <param name="major">The major version of the running build.</param>
/// <param name="channel">The fixed update channel ("alpha" / "stable").</param>
/// <param name="allowPrereleases">True on an alpha build, which updates only to alphas.</param>
internal sealed class SameMajorSource(IUpdateSource inner, int major, string channel, bool allowPrereleases) : IUpdateSource
{
    /// <summary>
    /// Written while a feed is listed and read by the engine after the check, possibly on another
    /// thread, hence the volatile access.
    /// </summary>
    private string? _ignored;

    /// <summary>
    /// The version the most recent check left out because it's of a later
    /// major line, or null. Per check: reset with
    /// <see cref="BeginCheck"/> and filled while the feed is listed, so it must
    /// be read after the result of that check.
    /// </summary>
    public string? IgnoredVersion => Volatile.Read(ref _ignored);

    /// <summary>
    /// Starts the bookkeeping for one update check: after it,
    /// <see cref="IgnoredVersion"/> is filled only while a feed is listed.
    /// </summary>
    public void BeginCheck() => Volatile.Write(ref _ignored, null);

    /// <summary>
    /// What Velopack calls to list the feed.
    /// </summary>
    public async Task<VelopackAssetFeed> GetReleaseFeed(
        IVelopackLogger logger,
        string appId,
        string channel,
        Guid? stagingId = null,
        VelopackAsset? latestLocalRelease = null)
    {
        VelopackAssetFeed feed;
        try
        {
            // Only these parse-type errors become MalformedFeed; network and other failures pass
            // through unchanged.
            feed = await inner.GetReleaseFeed(logger, appId, channel, stagingId, latestLocalRelease).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException or FormatException or InvalidDataException or NotSupportedException)
        {
            throw new UpdateEngineException(UpdateEngineFailure.MalformedFeed, "The update feed couldn't be read: " + ex.Message, ex);
        }

        var accepted = new List<VelopackAsset>();
        SemanticVersion? newer = null;
        int others = 0, prereleases = 0;

        // Filters run in order: entries without a version are dropped silently, foreign assets and
        // unwanted prereleases are counted, the running major is kept, and a lower major is
        // dropped without a count.
        foreach (VelopackAsset? asset in feed.Assets ?? [])
        {
            if (asset?.Version is null)
            {
                continue;
            }

            if (!IsOurs(asset))
            {
                others++;
                continue;
            }

            if (asset.Version.IsPrerelease && !allowPrereleases)
            {
                prereleases++;
                continue;
            }

            if (asset.Version.Major == major)
            {
                accepted.Add(asset);
                continue;
            }

            // A later major line: remembered as the version this check ignores.
            if (asset.Version.Major > major && asset.Type == VelopackAssetType.Full && (newer is null || asset.Version > newer))
            {
                newer = asset.Version;
            }
        }

        if (others > 0)
        {
            UpdateLog.Warn($"The feed lists {others} package(s) of another app or channel than {UpdateSettings.AppId} {Channel}; they are ignored.");
        }

        if (prereleases > 0)
        {
            UpdateLog.Info($"The feed lists {prereleases} prerelease package(s); a release build ignores them.");
        }

        if (newer is not null)
        {
            Volatile.Write(ref _ignored, newer.ToNormalizedString());
            UpdateLog.Warn($"The feed offers SelsaRel {newer.ToNormalizedString()}, another major version; it is ignored (this is {major}.x).");
        }

        // Only accepted assets are returned, so Velopack never sees another major line, app or
        // channel.
        return new VelopackAssetFeed { Assets = accepted.ToArray() };
    }

    /// <summary>
    /// Downloads whatever the feed advertised, full or delta, through the
    /// inner source, holding the download to the advertised
    /// <see cref="VelopackAsset.Size"/>.
    /// </summary>
    public async Task DownloadReleaseEntry(
        IVelopackLogger logger,
        VelopackAsset releaseEntry,
        string localFile,
        Action<int>? progress,
        CancellationToken cancelToken = default)
    {
        // The size scope stays open until the inner download finishes or throws, holding this
        // entry, full or delta, to its own advertised size.
        using var scope = UpdateDownloader.ExpectSize(releaseEntry.Size);
        await inner.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fixed at construction; IsOurs and the log use it, not the channel argument Velopack passes
    /// to GetReleaseFeed.
    /// </summary>
    public string Channel { get; } = channel;

    /// <summary>
    /// Same app, same channel, and a name that isn't a path or a drive.
    /// </summary>
    private bool IsOurs(VelopackAsset asset)
    {
        // Exact, case-sensitive packId match.
        if (!string.Equals(asset.PackageId, UpdateSettings.AppId, StringComparison.Ordinal))
        {
            return false;
        }

        string file = asset.FileName;
        // Empty names and names containing a slash, backslash or colon are refused.
        if (string.IsNullOrEmpty(file) || file.IndexOfAny(['/', '\\', ':']) >= 0)
        {
            return false;
        }

        // The channel must appear between dashes: for "alpha", a name containing "-alpha-" passes,
        // while one with only "-alphabet-" or "-stable-" does not.
        return file.Contains("-" + Channel + "-", StringComparison.Ordinal);
    }
}
