/*
 * Constants and shared fields for the manager: service error codes, user-facing messages, the
 * timing of background checks and retries, and the flags that keep background checks, event
 * delivery and disposal consistent across threads. The timing values work together: the hourly
 * tick drives evaluation, the daily interval spaces refreshes after a success, and the tolerance
 * lets a tick that lands slightly early still count as due.
 */
using System.Net.Http.Headers;

namespace SelsaRel.Licensing;

public sealed partial class LicenceManager
{
    /// <summary>
    /// Code for a token that fails verification. Install also returns it when it refuses a locked
    /// candidate that is neither a version nor a trial problem.
    /// </summary>
    internal const string InvalidTokenError = "invalid_token";

    /// <summary>
    /// The status message used when no read of the licence file has succeeded yet in this process.
    /// </summary>
    internal const string UnreadableMessage = "SelsaRel couldn't read its licence file just now (another program may be using it). It tries again every few seconds; nothing was removed.";

    private const string UnreadableOperationMessage = "The licence file on this computer couldn't be read just now (another program may be using it), so nothing was changed. Try again in a moment.";

    /// <summary>
    /// RefreshAsync matches this code to close the trial, and Install returns it when it refuses a
    /// candidate whose trial has ended.
    /// </summary>
    internal const string TrialExpiredError = "trial_expired";

    /// <summary>How long after startup the first background check runs.</summary>
    internal static readonly TimeSpan StartupCheckDelay = TimeSpan.FromSeconds(10);

    /// <summary>How often a licensed computer re-confirms with the service while the application runs.</summary>
    internal static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(24);

    /// <summary>How often the entitlement is recomputed while the application runs, so an expiring trial or licence announces itself; each tick also re-checks online when a check is due.</summary>
    internal static readonly TimeSpan EvaluateInterval = TimeSpan.FromHours(1);

    /// <summary>The retry interval for a check whose outcome the user is acting on (renewal due, check-in required); ordinary checks retry on <see cref="RefreshInterval" />.</summary>
    internal static readonly TimeSpan UrgentRetryInterval = EvaluateInterval;

    /// <summary>Slack on due times, so timer granularity doesn't push a check to the next tick.</summary>
    internal static readonly TimeSpan DueTolerance = TimeSpan.FromMinutes(1);

    /// <summary>Service errors that end this computer's licence: revoked is how the service refuses a void token, not_activated means the seat is gone.</summary>
    private static readonly HashSet<string> DroppingErrors = new() { "revoked", "not_activated" };

    /// <summary>
    /// Delay before the single re-evaluation after a failed read.
    /// </summary>
    internal static readonly TimeSpan UnreadableRetryInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Built on first use, so a process that supplies its own HttpClient never creates one.
    /// </summary>
    private static readonly Lazy<HttpClient> SharedHttp = new(CreateSharedHttpClient);
    /// <summary>
    /// Starts completed, so awaiting LastBackgroundCheck before any check has run returns at once.
    /// </summary>
    private Task _lastBackgroundCheck = Task.CompletedTask;
    /// <summary>
    /// Guarded by _eventGate. True while a pump work item is queued or running.
    /// </summary>
    private bool _eventPumpScheduled;
    private ITimer? _startupTimer;
    private ITimer? _hourlyTimer;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked and Volatile calls, so ticks on
    /// different timer threads agree.
    /// </summary>
    private int _backgroundCheckRunning;
    /// <summary>
    /// Volatile because several paths read it without the lock before deciding whether to proceed.
    /// </summary>
    private volatile bool _disposed;
}
