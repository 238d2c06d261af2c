/*
 * Holds the manager's core state and builds it. The options, key ring, timer source and service
 * client are fixed in the constructor, which also computes the first status under the sync lock.
 * Each evaluation publishes the status with a volatile write, so the Status property reads it
 * without locking. Evaluate recomputes the status from the store and then hands any change to the
 * event pump. The service address comes from an environment override and falls back to the live
 * service.
 */
using System.Net.Http.Headers;

namespace SelsaRel.Licensing;

/// <summary>
/// Everything the host application needs to know about its licence, in one place: whether the
/// application may run, what to tell the user, and the operations for activating, refreshing
/// and removing a licence.
///
/// Hosts treat <see cref="Status" /> as read-only state and listen to
/// <see cref="StatusChanged" /> for changes; <see cref="Status" /> itself never blocks and never
/// touches the network, so it is safe to read from the user interface thread. The operation
/// methods block while they talk to the licence service and report their outcome in a
/// <see cref="LicenceOperationResult" />; they share one gate, so a check started at startup
/// cannot overwrite a key just activated by hand.
/// </summary>
public sealed partial class LicenceManager : IDisposable
{
    /// <summary>Environment variable that points the manager at another service (for testing against a mock). Values that aren't absolute http or https addresses fall back to the live service.</summary>
    internal const string ApiOverrideVariable = "SELSAREL_LICENSE_API";

    /// <summary>
    /// DefaultApiBase uses this whenever the override variable is unset, blank, or not an absolute
    /// http or https address.
    /// </summary>
    internal const string LiveApiBase = "https://account.licence-service.example/api/license/v1";

    private readonly LicenceManagerOptions _options;
    private readonly LicenceKeyRing _keys;
    private readonly TimeProvider _timers;
    private readonly LicenceApiClient _api;

    /// <summary>
    /// Only EvaluateLocked writes this, through Volatile.Write, so readers of Status always see a
    /// complete status without taking the lock.
    /// </summary>
    private LicenceStatus _status;
    /// <summary>
    /// The status last delivered to StatusChanged. The pump compares against it to decide whether
    /// there is anything new to raise.
    /// </summary>
    private LicenceStatus _lastRaised;

    /// <summary>
    /// EvaluateLocked falls back to this when the store throws on read. A null here means the last
    /// successful read found no licence.
    /// </summary>
    private string? _lastReadToken;
    /// <summary>
    /// Tells "the last read found no token" apart from "no read has succeeded yet". Only the second
    /// case is reported as unreadable.
    /// </summary>
    private bool _tokenEverRead;
    private ITimer? _unreadableRetryTimer;

    /// <summary>
    /// The acceptance recorded by this process, kept even when the store couldn't be written; see
    /// <see cref="LicenceLocalState.Eula" />.
    /// </summary>
    private EulaAcceptance? _eulaAcceptedHere;

    /// <summary>Serializes status reads, state writes and operations across threads.</summary>
    private readonly object _sync = new();

    /// <summary>
    /// Lets one network-bound operation (activate, refresh or deactivate) run at a time. Callers
    /// wait asynchronously, so a queued caller doesn't hold a thread.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Dispose cancels this. Its token is passed to background refreshes so that a check in flight
    /// stops.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>Guards <see cref="StatusChanged" /> ordering so subscribers see statuses in order and the final one last.</summary>
    private readonly object _eventGate = new();

    internal LicenceManager(LicenceManagerOptions options, LicenceKeyRing keys, TimeProvider timers)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.Store);
        ArgumentNullException.ThrowIfNull(options.Machine);
        ArgumentNullException.ThrowIfNull(options.ApiBase);
        ArgumentNullException.ThrowIfNull(options.Clock);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.AppVersion);

        _options = options;
        _keys = keys;
        _timers = timers;
        // Uses the lazily created process-wide client when the options supply none.
        _api = new LicenceApiClient(options.Http ?? SharedHttp.Value, options.ApiBase, options.AppVersion);

        lock (_sync)
        {
            // EvaluateLocked also publishes _status. If the store can't be read, it schedules the
            // unreadable retry, which depends on _timers being assigned above.
            _status = EvaluateLocked();
        }

        // Set equal to the first status, so no StatusChanged is raised for the state the host
        // reads at startup.
        _lastRaised = _status;
    }

    /// <summary>The base address used when none is configured: the SELSAREL_LICENSE_API override (the testing hook for pointing the application at a mock licence service) or the live one.</summary>
    public static Uri DefaultApiBase
    {
        get
        {
            // Surrounding whitespace is trimmed before parsing. A relative value, or a scheme
            // other than http or https, is ignored rather than rejected.
            var configured = Environment.GetEnvironmentVariable(ApiOverrideVariable);
            return !string.IsNullOrWhiteSpace(configured)
                && Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var parsed)
                && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp)
                    ? parsed
                    : new Uri(LiveApiBase);
        }
    }

    /// <summary>The manager with the system's key ring and real timers.</summary>
    public LicenceManager(LicenceManagerOptions options)
        : this(options, LicenceKeyRing.Default, TimeProvider.System)
    {
    }

    /// <summary>The current entitlement. A property read: it does not touch the disk or the network.</summary>
    public LicenceStatus Status => Volatile.Read(ref _status);

    /// <summary>Raised from the thread pool after the entitlement changes (a key is activated, removed, expires, or a check finds a new state), with the new status. Never raised on the thread that called <see cref="Evaluate" />; listeners marshal to the user interface thread themselves.</summary>
    public event EventHandler<LicenceStatus>? StatusChanged;

    /// <summary>Recomputes the entitlement now and raises <see cref="StatusChanged" /> if it changed (which is how a trial that ran out during the day, or a licence that just expired, reaches the host). Cheap: it reads the store and never touches the network.</summary>
    public LicenceStatus Evaluate()
    {
        LicenceStatus status;

        lock (_sync)
        {
            status = EvaluateLocked();
        }

        // Scheduled after the lock is released. The event itself runs on the thread pool, never on
        // this caller.
        ScheduleStatusChanged();
        return status;
    }

}
