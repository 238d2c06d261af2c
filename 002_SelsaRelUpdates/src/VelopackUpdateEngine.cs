/*
 * Wraps Velopack behind the engine interface. Create builds one locator, a signature-checking
 * downloader, a same-major feed filter and a checking manager, and the engine holds them for the
 * process. A check resets the filter's ignored version and the downloader's sequence floor, asks
 * Velopack for an update, and turns the answer into an offer that keeps Velopack's UpdateInfo in
 * Native. Downloading hands that UpdateInfo back to the manager, whose overrides put every full
 * package, downloaded or rebuilt, through the package check, and each refusal becomes an
 * UpdateEngineException. GetStaged and ApplyAfterExit pass the pending asset on to Velopack's
 * updater.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using Velopack;
using Velopack.Exceptions;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace SelsaRel.Updates;

/// <summary>
/// The Velopack engine: the one place that talks to Update.exe.
/// </summary>
internal sealed class VelopackUpdateEngine : IUpdateEngine
{
    /// <summary>
    /// Diffs downloaded before Velopack falls back to the full package.
    /// </summary>
    internal const int MaximumDeltas = 10;

    /// <summary>
    /// The process's one Velopack manager; every check, download and apply goes through it, and its
    /// overrides enforce the package check.
    /// </summary>
    private readonly CheckedUpdateManager _manager;
    private readonly IVelopackLocator _locator;
    /// <summary>
    /// Kept so each check can reset IgnoredVersion before it starts and read it afterwards; the
    /// manager lists the feed through this same instance.
    /// </summary>
    private readonly SameMajorSource _source;
    /// <summary>
    /// Also the file downloader under the web source inside _source, so feed fetches and package
    /// downloads both pass through it.
    /// </summary>
    private readonly UpdateDownloader _downloader;
    /// <summary>
    /// The same cache the manager checks packages with; DownloadAsync tells it when a checked file
    /// is renamed.
    /// </summary>
    private readonly PackageVerdictCache _packages;

    private VelopackUpdateEngine(
        CheckedUpdateManager manager,
        IVelopackLocator locator,
        SameMajorSource source,
        UpdateDownloader downloader,
        PackageVerdictCache packages,
        string channel)
    {
        _manager = manager;
        _locator = locator;
        _source = source;
        _downloader = downloader;
        _packages = packages;
        Channel = channel;
    }

    /// <summary>
    /// The installed app, with one manager for the engine.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static VelopackUpdateEngine Create(
        Uri feed,
        string channel,
        int majorVersion,
        string appVersion,
        bool isDebugBuild,
        PackageVerdictCache packages,
        FeedSignatureVerifier? verifier = null,
        IVelopackLocator? installLocator = null)
    {
        // Reuses a locator already set for the process, otherwise builds the platform default that
        // logs to the update log; the manager and the engine then share it. A given locator and
        // verifier (a test install folder, a test key ring) take the place of both.
        IVelopackLocator locator = installLocator ?? (VelopackLocator.IsCurrentSet
            ? VelopackLocator.Current
            : VelopackLocator.CreateDefaultForPlatform(logger: UpdateLog.VelopackLogger));

        string? id = locator.AppId;
        // A different packId is only logged, compared case-insensitively, and the engine is still
        // built; a null AppId skips the comparison.
        if (id is not null && !string.Equals(id, UpdateSettings.AppId, StringComparison.OrdinalIgnoreCase))
        {
            UpdateLog.Warn($"This install's packId is \"{id}\", not \"{UpdateSettings.AppId}\".");
        }

        // The downloader gets the running version and a signature verifier chosen by build type
        // and channel, and SimpleWebSource fetches the feed and the packages through it.
        var downloader = new UpdateDownloader(appVersion, verifier ?? FeedSignatureVerifier.CreateDefault(isDebugBuild, channel));
        // Prereleases pass the filter only when the running version is itself a prerelease.
        var source = new SameMajorSource(
            new SimpleWebSource(feed, downloader),
            majorVersion,
            channel,
            UpdateVersion.IsPrerelease(appVersion));

        // Pins Velopack to the channel, lets it chain up to MaximumDeltas diffs before it takes
        // the full package instead, and forbids downgrades, which CheckAsync also screens out.
        var options = new UpdateOptions
        {
            ExplicitChannel = channel,
            MaximumDeltasBeforeFallback = MaximumDeltas,
            AllowVersionDowngrade = false,
        };

        var manager = new CheckedUpdateManager(source, options, locator, packages);
        UpdateLog.Info($"Feed {feed}, channel {channel}; installed: {manager.IsInstalled}" +
            (manager.IsInstalled ? $" ({manager.CurrentVersion} in {locator.RootAppDir})" : "") + ".");
        return new VelopackUpdateEngine(manager, locator, source, downloader, packages, channel);
    }

    /// <summary>True only with a live install: packId and a known root folder.</summary>
    public bool IsInstalled
    {
        get
        {
            try
            {
                // All three must hold; any exception while Velopack answers is logged and read as
                // not installed, so this property doesn't throw.
                return _manager.IsInstalled && _manager.AppId is not null && _locator.RootAppDir is not null;
            }
            catch (Exception ex)
            {
                UpdateLog.Warn("Velopack couldn't say whether SelsaRel is installed", ex);
                return false;
            }
        }
    }

    public string? InstallRoot => IsInstalled ? _locator.RootAppDir : null;

    public string Channel { get; }

    /// <param name="feedSequenceFloor">
    /// The feed sequence of the newest signed bulletin this machine has
    /// accepted. The next bulletin must sign a higher one, so a
    /// signed but superseded feed is refused the next time it is fetched.
    /// </param>
    public Task<EngineCheckResult> CheckAsync(long feedSequenceFloor, CancellationToken cancellationToken) => Task.Run(async () =>
    {
        // The order matters: the installed check first, then the filter forgets the last check's
        // ignored version and the downloader gets the floor this feed's sequence must exceed, all
        // before Velopack lists the feed.
        EnsureInstalled();
        _source.BeginCheck();
        UpdateDownloader.FeedCheck feed = _downloader.BeginFeedCheck(feedSequenceFloor);
        UpdateInfo? info;
        try
        {
            // WaitAsync only stops waiting on cancellation; Velopack's check takes no token, so it
            // may run on after the caller gives up.
            info = await _manager.CheckForUpdatesAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (NotInstalledException ex)
        {
            throw new UpdateEngineException(UpdateEngineFailure.NotInstalled, ex.Message, ex);
        }

        // Both values are filled while Velopack fetches and lists the feed, so they are read only
        // after the check completes, and they are reported even when no offer results.
        string? ignored = _source.IgnoredVersion;
        long? sequence = feed.AcceptedSequence;

        // A lower version in the feed is never offered.
        if (info is null || info.IsDowngrade)
        {
            return new EngineCheckResult(null, ignored) { FeedSequence = sequence };
        }

        // The offer names the full target release but sizes the download with DownloadBytes, which
        // may count only deltas; Native keeps the UpdateInfo for DownloadAsync.
        VelopackAsset target = info.TargetFullRelease;
        return new EngineCheckResult(
            new EngineOffer(target.Version.ToNormalizedString(), DownloadBytes(info, MaximumDeltas), NullIfBlank(target.NotesMarkdown))
            {
                Native = info,
            },
            ignored)
        {
            FeedSequence = sequence,
        };
    }, cancellationToken);

    public Task DownloadAsync(EngineOffer offer, Action<int>? progress, CancellationToken cancellationToken) => Task.Run(async () =>
    {
        EnsureInstalled();
        // Only an offer from CheckAsync carries an UpdateInfo in Native; anything else is refused
        // before a download starts.
        if (offer.Native is not UpdateInfo info)
        {
            throw new ArgumentException("The offer didn't come from Velopack.", nameof(offer));
        }

        // Each Velopack failure maps to an UpdateEngineFailure; PackageRejectedException derives
        // from ChecksumFailedException, so its catch must come first to keep rejected packages
        // apart from damaged ones.
        try
        {
            await _manager.DownloadUpdatesAsync(info, progress, cancellationToken).ConfigureAwait(false);

            // Velopack downloads the full package under a .partial name, checks it there and then
            // moves it to this path, so the verdict cache is told of the move.
            string target = CheckedUpdateManager.LocalPackagePath(_locator, info.TargetFullRelease);
            _packages.Moved(target + ".partial", target);
        }
        catch (PackageRejectedException rejected)
        {
            // RequireValid throws for every verdict but Valid, so anything other than Invalid here
            // means CouldNotCheck.
            throw new UpdateEngineException(
                rejected.Result.Verdict == PackageVerdict.Invalid
                    ? UpdateEngineFailure.PackageRejected
                    : UpdateEngineFailure.PackageUnchecked,
                rejected.Message,
                rejected);
        }
        catch (ChecksumFailedException damaged)
        {
            throw new UpdateEngineException(UpdateEngineFailure.Damaged, damaged.Message, damaged);
        }
        catch (AcquireLockFailedException busy)
        {
            throw new UpdateEngineException(UpdateEngineFailure.Busy, busy.Message, busy);
        }
        catch (NotInstalledException notInstalled)
        {
            throw new UpdateEngineException(UpdateEngineFailure.NotInstalled, notInstalled.Message, notInstalled);
        }
    }, cancellationToken);

    public StagedRelease? GetStaged()
    {
        if (!IsInstalled)
        {
            return null;
        }

        VelopackAsset? pending = _manager.UpdatePendingRestart;
        // Null when nothing is pending restart, the pending asset has no version, or no package
        // folder is known.
        if (pending?.Version is null || _locator.PackagesDir is null)
        {
            return null;
        }

        // The path joins the package folder with the asset's file name as Velopack recorded it;
        // Native keeps the asset for ApplyAfterExit.
        return new StagedRelease(
            pending.Version.ToNormalizedString(),
            Path.Combine(_locator.PackagesDir, pending.FileName),
            pending.Size,
            NullIfBlank(pending.NotesMarkdown))
        {
            Native = pending,
        };
    }

    public void ApplyAfterExit(StagedRelease staged, bool silent, bool restart, IReadOnlyList<string> restartArguments)
    {
        EnsureInstalled();
        // Only a StagedRelease built by GetStaged carries a VelopackAsset.
        if (staged.Native is not VelopackAsset pending)
        {
            throw new ArgumentException("The staged release didn't come from Velopack.", nameof(staged));
        }

        try
        {
            // Velopack arranges for its updater to wait for this process to exit and then apply
            // the package; the arguments are copied into the array it expects.
            _manager.WaitExitThenApplyUpdates(pending, silent, restart, restartArguments.ToArray());
        }
        catch (System.IO.FileNotFoundException missing)
        {
            // A missing updater file is the only failure translated here; other exceptions reach
            // the caller unchanged.
            throw new UpdateEngineException(UpdateEngineFailure.UpdaterMissing, "Velopack's updater (Update.exe) wasn't found.", missing);
        }
    }

    public void Dispose()
    {
        _downloader.Dispose();
    }

    /// <summary>
    /// What an update will download: the deltas when Velopack can rebuild the
    /// target from them, otherwise the full package.
    /// </summary>
    internal static long DownloadBytes(UpdateInfo info, int maximumDeltas)
    {
        VelopackAsset target = info.TargetFullRelease;
        // A null delta list counts as empty, which always yields the full size.
        VelopackAsset[] deltas = info.DeltasToTarget ?? [];
        long diffs = deltas.Sum(d => d.Size);

        // Deltas count only from a known base, within the delta limit, and
        // when they are no larger than the full package.
        bool rebuilt = info.BaseRelease?.FileName is not null
                       && deltas.Length > 0
                       && deltas.Length <= maximumDeltas
                       && diffs <= target.Size;

        // With a limit of 10, an 80 MB target reached by three 5 MB deltas from a known base gives
        // 15 MB; eleven deltas, deltas summing 90 MB, or no base release all give the full 80 MB.
        return rebuilt ? diffs : target.Size;
    }

    private void EnsureInstalled()
    {
        // CheckAsync, DownloadAsync and ApplyAfterExit start here, so a copy without a live
        // install fails with NotInstalled before Velopack is asked anything.
        if (!IsInstalled)
        {
            throw new UpdateEngineException(UpdateEngineFailure.NotInstalled, "SelsaRel wasn't installed by its setup program.");
        }
    }

    /// <summary>
    /// Turns empty or whitespace release notes into null, so callers test one case.
    /// </summary>
    private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;
}

/// <summary>
/// A Velopack <see cref="UpdateManager"/> that checks every full package
/// before Update.exe may take it.
/// </summary>
internal sealed class CheckedUpdateManager : UpdateManager
{
    /// <summary>
    /// Shared with the engine; every full package passes its Check before the updater may use it.
    /// </summary>
    private readonly PackageVerdictCache _packages;

    public CheckedUpdateManager(IUpdateSource source, UpdateOptions options, IVelopackLocator locator, PackageVerdictCache packages)
        : base(source, options, locator)
    {
        _packages = packages;
    }

    /// <summary>
    /// When set, replaces Velopack's own rebuild of the target from its deltas.
    /// </summary>
    internal Func<UpdateInfo, string, Action<int>?, CancellationToken, Task>? RebuildFromDeltas { get; init; }

    /// <summary>
    /// The file for a release in Velopack's own package cache (Locator.PackagesDir).
    /// </summary>
    internal static string LocalPackagePath(IVelopackLocator locator, VelopackAsset asset)
    {
        // Keeps only the last path segment and replaces characters not allowed in file names with
        // '_'; for example "sub/app?.nupkg" becomes "app_.nupkg".
        string name = Path.GetFileName(asset.FileName);
        char[] invalid = Path.GetInvalidFileNameChars();
        if (name.IndexOfAny(invalid) >= 0)
        {
            name = string.Concat(name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c));
        }

        return Path.Combine(locator.PackagesDir, name);
    }

    protected override async Task DownloadAndApplyDeltaUpdates(
        UpdateInfo updates,
        string? targetFile,
        Action<int>? progress,
        CancellationToken cancelToken)
    {
        // A supplied RebuildFromDeltas runs instead of Velopack's rebuild; either way the rebuilt
        // file at targetFile then goes through the package check, and a refusal stops the update.
        if (RebuildFromDeltas is { } rebuild)
        {
            await rebuild(updates, targetFile!, progress, cancelToken).ConfigureAwait(false);
        }
        else
        {
            await base.DownloadAndApplyDeltaUpdates(updates, targetFile, progress, cancelToken).ConfigureAwait(false);
        }

        // Nothing reaches Update.exe if the rebuilt package doesn't check out.
        await Task.Run(() => RequireValid(targetFile!)).ConfigureAwait(false);
    }

    /// <summary>
    /// After Velopack's own checksum check, a full package must also pass the
    /// package check.
    /// </summary>
    protected override async Task VerifyPackageChecksumAsync(VelopackAsset release, string? filePathOverride = null)
    {
        // Velopack's checksum runs first and throws on a mismatch, so the package check only sees
        // files that passed it.
        await base.VerifyPackageChecksumAsync(release, filePathOverride).ConfigureAwait(false);
        // Deltas get only the checksum; the package they rebuild is checked as a full package
        // afterwards.
        if (release.Type != VelopackAssetType.Full)
        {
            return;
        }

        // Checks the file Velopack names when it gives one, else the release's place in the
        // package cache; the synchronous check runs on a pool thread.
        await Task.Run(() => RequireValid(filePathOverride ?? LocalPackagePath(Locator, release))).ConfigureAwait(false);
    }

    private void RequireValid(string packagePath)
    {
        PackageCheckResult result = _packages.Check(packagePath);
        string clause = $"Package check of {Path.GetFileName(packagePath)}: {result.Verdict}, {result.Detail}.";
        // Only Valid passes; CouldNotCheck is refused as firmly as Invalid, and both are logged
        // with their detail.
        if (result.Verdict == PackageVerdict.Valid)
        {
            UpdateLog.Info(clause);
            return;
        }

        UpdateLog.Warn(clause + " It isn't kept, and Update.exe isn't taken from it.");
        throw new PackageRejectedException(packagePath, result);
    }
}

/// <summary>
/// A package refusal shaped as a Velopack checksum failure, carrying the check result so
/// DownloadAsync can tell Invalid from CouldNotCheck.
/// </summary>
internal sealed class PackageRejectedException(string packagePath, PackageCheckResult result)
    : ChecksumFailedException(packagePath, $"The package check refused it ({result.Verdict}): {result.Detail}")
{
    public PackageCheckResult Result { get; } = result;
}
