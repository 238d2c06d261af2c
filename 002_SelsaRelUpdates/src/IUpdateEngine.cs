/*
 * Defines the contract between the update service and a provider: a check yields an
 * EngineCheckResult with an optional offer, the offer is downloaded, GetStaged reports what waits
 * for a restart, and ApplyAfterExit hands it over at exit. Offers and staged releases carry the
 * provider's own object in Native so the same engine can take them back, and provider failures
 * surface as UpdateEngineException with an UpdateEngineFailure reason.
 */
namespace SelsaRel.Updates;

public enum UpdateCheckOutcome
{
    UpToDate,
    Available,
    AlreadyReady,
    Unsupported,
    Unreachable,
    Refused,
    Failed,
}

/// <summary>
/// One update provider.
///
/// Implementations are process singletons: Velopack allows only one manager
/// per process.
/// </summary>
internal interface IUpdateEngine : IDisposable
{
    /// <summary>False for a copy that wasn't installed by the app's own setup.</summary>
    bool IsInstalled { get; }

    /// <summary>Where Velopack believes the app lives, for a single log line.</summary>
    string? InstallRoot { get; }

    /// <summary>The channel this engine is pinned to.</summary>
    string Channel { get; }

    /// <summary>
    /// The offer this build would download, or null when it is current or the
    /// feed is one this build refuses.
    /// </summary>
    /// <param name="feedSequenceFloor">The newest feed sequence already accepted on this machine.</param>
    Task<EngineCheckResult> CheckAsync(long feedSequenceFloor, CancellationToken cancellationToken);

    /// <summary>Downloads the offer's packages into the install, verifying them.</summary>
    Task DownloadAsync(EngineOffer offer, Action<int>? progress, CancellationToken cancellationToken);

    /// <summary>The downloaded version waiting for a restart, or null (nothing downloaded, or nothing to open).</summary>
    StagedRelease? GetStaged();

    /// <summary>
    /// Arranges for an installer to run once this process has exited, and
    /// optionally to start the app again afterwards. Call at the moment the
    /// caller wants to give up control.
    /// </summary>
    void ApplyAfterExit(StagedRelease staged, bool silent, bool restart, IReadOnlyList<string> restartArguments);
}

/// <summary>An update the feed check found, judged but not yet downloaded.</summary>
internal sealed record EngineOffer(string Version, long DownloadBytes, string? Notes)
{
    /// <summary>Provider-owned payload for the engine that built this offer.</summary>
    public object? Native { get; init; }
}

/// <summary>What a feed check returned, after this build's filtering.</summary>
internal sealed record EngineCheckResult(EngineOffer? Offer, string? IgnoredVersion)
{
    /// <summary>The bulletin's feed sequence when the check ran through one.</summary>
    public long? FeedSequence { get; init; }
}

/// <summary>A released version already downloaded and checked, waiting for a restart.</summary>
internal sealed record StagedRelease(string Version, string PackagePath, long PackageBytes, string? Notes)
{
    /// <summary>
    /// Set by the engine that built the release; the Velopack engine stores the pending
    /// VelopackAsset here and refuses a release without one.
    /// </summary>
    public object? Native { get; init; }
}

/// <summary>
/// Turns a provider failure into one of a handful of outcomes
/// the update status can distinguish. No exception above this layer is a Velopack type, so
/// nothing upstream learns the provider's names and the provider can change
/// without a change there.
/// </summary>
internal sealed class UpdateEngineException(UpdateEngineFailure reason, string message, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// Callers switch on this rather than on the inner exception's type.
    /// </summary>
    public UpdateEngineFailure Reason { get; } = reason;
}

/// <summary>
/// The Velopack engine throws NotInstalled from its installed check or Velopack's own error,
/// MalformedFeed from the feed filter, Damaged, Busy and the two package values while downloading,
/// and UpdaterMissing while applying.
/// </summary>
internal enum UpdateEngineFailure
{
    NotInstalled = 0,
    MalformedFeed = 1,

    /// <summary>
    /// A downloaded package failed its checksum.
    /// </summary>
    Damaged = 2,
    Busy = 3,
    UpdaterMissing = 4,

    /// <summary>A package that was downloaded or rebuilt disproves its own feed entry.</summary>
    PackageRejected = 5,

    /// <summary>The local package couldn't be checked (the file or its digest was unreadable), so its contents are not affirmed.</summary>
    PackageUnchecked = 6
}
