/*
 * The machinery behind the operations and the background schedule. Timer ticks enter through
 * StartBackgroundCheck, which lets one RunBackgroundCheckAsync run at a time. That check
 * evaluates, asks IsRefreshDue whether to contact the service, and calls RefreshAsync under the
 * operation gate. Service answers end in Install, InstallRefreshed, EndTrialIfUnchanged or
 * RemoveIfUnchanged, which change the store under the sync lock only if the stored token is still
 * the one sent, then re-evaluate. EvaluateLocked is the only place that computes and publishes the
 * status. ScheduleStatusChanged and RaiseStatusChanges deliver changes to listeners on the thread
 * pool.
 */
using System.Net;
using System.Net.Http.Headers;

namespace SelsaRel.Licensing;

public sealed partial class LicenceManager
{
    /// <summary>
    /// Starts a background check, unless one is running already or the manager is going away.
    /// The outcome is only recorded in the store and reaches listeners as a status event;
    /// nothing here ever blocks the caller.
    /// </summary>
    private void StartBackgroundCheck(bool startup)
    {
        // CompareExchange sets the flag to 1 only when it was 0, so a tick that arrives while a
        // check is running returns here.
        if (_disposed || Interlocked.CompareExchange(ref _backgroundCheckRunning, 1, 0) != 0)
        {
            return;
        }

        // The task is kept so LastBackgroundCheck can await it. The running flag is released in
        // the check's own finally block.
        Volatile.Write(ref _lastBackgroundCheck, RunBackgroundCheckAsync(startup));
    }

    internal async Task RunBackgroundCheckAsync(bool startup)
    {
        try
        {
            // Fresh state: another process may have checked while the start-up delay ran.
            var status = Evaluate();
            // Evaluate runs first, so both the refresh decision and any status event use the
            // current store.
            if (IsRefreshDue(startup, status))
            {
                // Dispose cancels this token. The catch below absorbs the resulting cancellation.
                await RefreshAsync(_lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // A background check never fails the host; the next hourly check tries again.
            _ = exception;
        }
        finally
        {
            // Reset even after a failure or cancellation; otherwise no later tick could start a
            // check.
            Volatile.Write(ref _backgroundCheckRunning, 0);
        }
    }

    /// <summary>
    /// Whether to check now: only while a licence is on this computer (the trial has no server
    /// to refresh against), not again inside a day of the last successful check, and, for the
    /// hourly checks, not so soon after the last attempt.
    /// </summary>
    private bool IsRefreshDue(bool startup, LicenceStatus status)
    {
        // There is nothing to refresh when the store can't be read or holds no licence.
        if (_disposed || !TryLoadToken(out var token) || token is null)
        {
            return false;
        }

        var check = LicenceToken.Verify(token, _keys);
        // Once ProblemFor reports no problem, Claims is relied on to be non-null.
        if (LicenceEvaluator.ProblemFor(check, _options.Machine) != LicenceProblem.None || check.Claims!.Offline)
        {
            // Unverifiable, another computer's, or offline-only: nothing to refresh online.
            return false;
        }

        var state = _options.Store.LoadState();
        var now = LicenceEvaluator.EffectiveTime(_options.Clock(), state);
        // Example: the last success was 23 h 58 min ago. The threshold is 24 h − 1 min = 23 h 59
        // min, and 23 h 58 min is less than that, so the check is not yet due.
        if (state.LastRefreshOk is { } lastOk && now - lastOk < RefreshInterval - DueTolerance)
        {
            return false;
        }

        if (startup)
        {
            // The startup check ignores the last attempt, so each launch checks once a day has
            // passed since the last success.
            return true;
        }

        // Periodic checks back off after an attempt. A verdict the user is acting on
        // (renewal due, check-in required) is an exception and retries every hour; the ordinary
        // daily interval would leave a renewal already bought showing "due" up to a day.
        var retryInterval = status.RenewalDue || status.State == LicenceState.CheckInRequired
            ? UrgentRetryInterval
            : RefreshInterval;
        // Example: renewal is due and the last attempt was 59 min 30 s ago. That is at least 60
        // min − 1 min, so an hourly tick checks again. Without urgency, an attempt 5 h ago is
        // below 23 h 59 min and waits. With no attempt recorded, a check is always due.
        return state.LastAttempt is not { } lastAttempt
            || now - lastAttempt >= retryInterval - DueTolerance;
    }

    private async Task<LicenceOperationResult> RefreshAsync(CancellationToken cancellationToken)
    {
        // Held across the network call, so no other operation can change the token between sending
        // it and installing the answer.
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!TryLoadToken(out var token))
            {
                return Failure("storage", UnreadableOperationMessage);
            }

            if (token is null)
            {
                return Failure("not_activated", "There's no licence on this computer to check. Enter a licence key to activate.");
            }

            // Recorded before the request, so even a failing service spaces out the next periodic
            // attempts.
            RecordAttempt();
            var api = await _api.RefreshAsync(token, cancellationToken).ConfigureAwait(false);
            if (api.Success)
            {
                // The fresh token is installed only if the stored token is still the one that was
                // sent.
                return InstallRefreshed(token, api.Token!);
            }

            if (api.ErrorCode == TrialExpiredError)
            {
                // The server's trial end, earlier than this computer's clock: close the trial.
                LicenceStatus ended = EndTrialIfUnchanged(token);
                return new LicenceOperationResult(false, api.Message, api.ErrorCode, api.Machines, ended);
            }

            if (DroppingErrors.Contains(api.ErrorCode!))
            {
                // revoked: the licence is void. not_activated: the seat is gone.
                // Both end this computer's licence.
                LicenceStatus removed = RemoveIfUnchanged(token, api.Message);
                return new LicenceOperationResult(false, api.Message, api.ErrorCode, api.Machines, removed);
            }

            // Network failure, rate limit or service trouble: the licence stays and a later
            // check heals it.
            return Failure(api.ErrorCode, api.Message, api.Machines);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Verifies a token and, if acceptable, replaces the stored licence and state. Never
    /// displaces a usable licence already here with one that would lock the application;
    /// returns the entitlement after the attempt.
    /// </summary>
    private LicenceOperationResult Install(string token, bool online, string successMessage)
    {
        // Verification happens before the lock is taken. A token with any problem is refused
        // without reading or changing the store.
        var check = LicenceToken.Verify(token, _keys);
        LicenceProblem problem = LicenceEvaluator.ProblemFor(check, _options.Machine);
        if (problem != LicenceProblem.None)
        {
            // An offline import explains the specific problem. An online answer that fails
            // verification gets a fixed message instead.
            return Failure(
                InvalidTokenError,
                online
                    ? "The licence service sent a licence that isn't valid for this computer, so nothing was changed. Contact support."
                    : LicenceEvaluator.Describe(problem, check.Claims, online: false));
        }

        LicenceStatus status;
        lock (_sync)
        {
            // The current status is recomputed inside the lock, so the comparison below uses the
            // same store state as the save.
            LicenceStatus current = EvaluateLocked();
            DateTimeOffset now = _options.Clock();
            LicenceLocalState before = _options.Store.LoadState();
            // The new state is built in memory only. Nothing is saved until the lock check below
            // passes.
            LicenceLocalState after = online
                ? AfterServerContact(before, now, check.Claims!)
                : AfterImport(before, now, check.Claims!);

            // Evaluates the prospective token and state as if both were already stored.
            LicenceStatus candidate = LicenceEvaluator.Evaluate(token, after, now, _options.AppMajor, _options.Machine, _keys);
            // Only a change from usable to locked is refused. If the current licence is already
            // locked, a locked candidate may still replace it.
            if (candidate.IsLocked && !current.IsLocked)
            {
                return new LicenceOperationResult(
                    false,
                    candidate.Message + " The licence already on this computer was kept.",
                    candidate.State switch
                    {
                        LicenceState.VersionNotCovered => "version_not_covered",
                        LicenceState.TrialEnded => TrialExpiredError,
                        _ => InvalidTokenError,
                    },
                    [],
                    current);
            }

            try
            {
                // The token is saved before the state. If this write fails, neither one changes
                // and the current status is returned.
                _options.Store.SaveToken(token);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new LicenceOperationResult(false, "The licence couldn't be saved on this computer: " + exception.Message, "storage", [], current);
            }

            // A failed state write does not undo the saved token. The evaluation below works from
            // whatever is stored.
            TrySaveState(after);
            status = EvaluateLocked();
        }

        ScheduleStatusChanged();
        // The fixed success message is followed by the status's own message.
        return new LicenceOperationResult(true, successMessage + " " + status.Message, null, [], status);
    }

    /// <summary>Installs the fresh licence the server returned from a refresh, if the stored licence is still the one that was sent, and records the successful server contact.</summary>
    private LicenceOperationResult InstallRefreshed(string sentToken, string newToken)
    {
        var check = LicenceToken.Verify(newToken, _keys);
        if (LicenceEvaluator.ProblemFor(check, _options.Machine) != LicenceProblem.None)
        {
            return Failure(InvalidTokenError, "The licence service sent a licence that isn't valid for this computer, so nothing was changed. Contact support.");
        }

        LicenceStatus status;
        lock (_sync)
        {
            // If the store can't be read, the install is refused rather than overwriting a licence
            // whose content is unknown.
            if (!TryLoadToken(out var currentToken))
            {
                return new LicenceOperationResult(false, UnreadableOperationMessage, "storage", [], EvaluateLocked());
            }

            // Uses ordinal string comparison. If the licence was imported, activated or removed
            // during the request, the answer is stale and is dropped.
            if (currentToken != sentToken)
            {
                return new LicenceOperationResult(false, "The licence changed during the check, so the check was discarded.", "changed", [], EvaluateLocked());
            }

            try
            {
                _options.Store.SaveToken(newToken);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new LicenceOperationResult(false, "The licence couldn't be saved on this computer: " + exception.Message, "storage", [], EvaluateLocked());
            }

            DateTimeOffset now = _options.Clock();
            // The state is read again after the token is saved, still inside the same lock.
            TrySaveState(AfterServerContact(_options.Store.LoadState(), now, check.Claims!));
            status = EvaluateLocked();
        }

        ScheduleStatusChanged();
        return new LicenceOperationResult(true, "Licence confirmed. " + status.Message, null, [], status);
    }

    /// <summary>A successful server contact: records it, clears the server's note and moves the clock's high-water up to at least the token's issue time.</summary>
    private static LicenceLocalState AfterServerContact(LicenceLocalState state, DateTimeOffset now, LicenceClaims claims) => state with
    {
        LastRefreshOk = now,
        LastServerMessage = null,
        HighWater = now > claims.IssuedAt ? now : claims.IssuedAt,
    };

    /// <summary>An imported token clears the server's note; only one issued after a valid licence already here moves the clock's high-water.</summary>
    private LicenceLocalState AfterImport(LicenceLocalState state, DateTimeOffset now, LicenceClaims imported)
    {
        // The server's note is cleared in every case.
        var cleared = state with { LastServerMessage = null };
        // With no readable stored licence, an import leaves the high-water where it is.
        if (!TryLoadToken(out var currentToken) || currentToken is null)
        {
            return cleared;
        }

        var current = LicenceToken.Verify(currentToken, _keys);
        // Example: the stored valid token was issued at 10:00. An import issued at 09:00 leaves
        // the high-water alone, while one issued at 11:00 moves it.
        if (!current.IsValid || imported.IssuedAt <= current.Claims!.IssuedAt)
        {
            return cleared;
        }

        // Takes the later of now and the import's issue time. Example: with the clock at 10:30 and
        // an issue time of 11:00, the high-water becomes 11:00.
        return cleared with { HighWater = now > imported.IssuedAt ? now : imported.IssuedAt };
    }

    /// <summary>The server ended the trial earlier than this computer's clock: records the licence's end as the clock's high-water so the trial reads "ended" from the next evaluation. Leaves the stored licence untouched.</summary>
    private LicenceStatus EndTrialIfUnchanged(string token)
    {
        LicenceStatus status;
        lock (_sync)
        {
            // Acts only if the stored token is still the one that was sent.
            if (TryLoadToken(out var currentToken) && currentToken == token)
            {
                // Moving the high-water to the licence's end makes the trial read as ended.
                if (LicenceToken.Verify(token, _keys).Claims?.ExpiresAt is { } end)
                {
                    // Only ever moves the high-water forward. A token without an expiry leaves the
                    // state unchanged.
                    UpdateStateLocked(state => state.HighWater < end ? state with { HighWater = end } : state);
                }
            }

            // Evaluated in every case, so the caller gets the current status whether or not
            // anything changed.
            status = EvaluateLocked();
        }

        ScheduleStatusChanged();
        return status;
    }

    /// <summary>Deletes the local licence if it is still the one that was checked (a refresh may be slow; the user may have removed or replaced it meanwhile), keeping the service's explanation as the next evaluation's note.</summary>
    private LicenceStatus RemoveIfUnchanged(string token, string? serverMessage)
    {
        LicenceStatus status;
        lock (_sync)
        {
            // Skipped when the token was replaced or removed in the meantime. The returned status
            // then reflects the newer licence.
            if (TryLoadToken(out var currentToken) && currentToken == token)
            {
                try
                {
                    _options.Store.DeleteToken();
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // The evaluation below reports what is left.
                }

                // Stores the service's message as the note. DeactivateAsync passes null, which
                // clears it.
                UpdateStateLocked(state => state with { LastServerMessage = serverMessage });
            }

            status = EvaluateLocked();
        }

        ScheduleStatusChanged();
        return status;
    }

    /// <summary>
    /// Evaluate takes the sync lock and may schedule a status event, so every failure carries a
    /// fresh status.
    /// </summary>
    private LicenceOperationResult Failure(string code, string message, IReadOnlyList<ActivatedMachine>? machines = null) =>
        new(false, message, code, machines ?? [], Evaluate());

    private void RecordAttempt()
    {
        lock (_sync)
        {
            // Timestamp from the configured clock. IsRefreshDue reads it to space out periodic
            // checks.
            UpdateStateLocked(state => state with { LastAttempt = _options.Clock() });
        }
    }

    /// <summary>
    /// The entitlement right now. Moves the stored clock high-water forward when the clock has
    /// passed it. If the licence file can't be read, the last token read is used; if none was
    /// ever read, the status is Unlicensed with the file marked unreadable and a retry is
    /// scheduled. Caller holds the lock.
    /// </summary>
    private LicenceStatus EvaluateLocked()
    {
        // The clock is read once, so the high-water and the evaluation use the same instant.
        DateTimeOffset now = _options.Clock();
        var tokenKnown = TryLoadToken(out var token);

        LicenceLocalState state = _options.Store.LoadState();
        // The high-water only rises here. Example: if the high-water is 12:00 and the clock reads
        // 11:00, it stays at 12:00.
        if (now > state.HighWater)
        {
            state = state with { HighWater = now };
            // A failed write is ignored. The in-memory state still carries the new value for this
            // evaluation.
            TrySaveState(state);
        }

        if (tokenKnown)
        {
            // Remembered for later evaluations when the store can't be read. A null is remembered
            // too, and means no licence.
            _lastReadToken = token;
            _tokenEverRead = true;
        }

        LicenceStatus status;
        if (tokenKnown || _tokenEverRead)
        {
            // When the store can't be read, the last token read is used, so a momentary lock
            // doesn't change the entitlement.
            token = tokenKnown ? token : _lastReadToken;
            status = LicenceEvaluator.Evaluate(token, state, now, _options.AppMajor, _options.Machine, _keys);
        }
        else
        {
            // Reached only when no read has succeeded yet in this process.
            status = new LicenceStatus(LicenceState.Unlicensed, null, null, null, false, UnreadableMessage)
            {
                TokenUnreadable = true,
            };
            // Schedules one short retry. This re-enters the sync lock, which the same thread may
            // do.
            ScheduleUnreadableRetry();
        }

        // Published before returning, so readers of Status see it without taking the lock.
        Volatile.Write(ref _status, status);
        return status;
    }

    /// <summary>
    /// Reads the stored token (null if there is none); false if the file cannot be read at the
    /// moment (locked by another process, restricted, gone mid-read). Callers that hold an
    /// entitlement keep it; callers that would remove or commit something refuse instead of
    /// guessing.
    /// </summary>
    private bool TryLoadToken(out string? token)
    {
        try
        {
            token = _options.Store.LoadToken();
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A null token with false means unknown, not absent.
            token = null;
            return false;
        }
    }

    /// <summary>Evaluates once more after a short delay so a momentary lock by another process passes without waiting for the next hourly check; does nothing after <see cref="Dispose" />.</summary>
    private void ScheduleUnreadableRetry()
    {
        lock (_sync)
        {
            // At most one retry timer exists. Another unreadable evaluation while one is pending
            // adds no second timer.
            if (_disposed || _unreadableRetryTimer is not null)
            {
                return;
            }

            // One-shot timer that fires after UnreadableRetryInterval.
            _unreadableRetryTimer = _timers.CreateTimer(_ => RetryUnreadable(), null, UnreadableRetryInterval, Timeout.InfiniteTimeSpan);
        }
    }

    private void RetryUnreadable()
    {
        lock (_sync)
        {
            // The timer is disposed and cleared before re-evaluating, so a store that is still
            // unreadable can schedule the next retry.
            _unreadableRetryTimer?.Dispose();
            _unreadableRetryTimer = null;
            if (_disposed)
            {
                return;
            }
        }

        try
        {
            // Called outside the lock, because Evaluate takes it itself.
            Evaluate();
        }
        catch (Exception exception)
        {
            // Background; the hourly evaluation tries again.
            _ = exception;
        }
    }

    /// <summary>Updates the persisted state under the lock, without ever failing an operation over a state write.</summary>
    private void UpdateStateLocked(Func<LicenceLocalState, LicenceLocalState> change)
    {
        // A read-modify-write. Callers hold _sync, so updates made within this process don't
        // interleave.
        TrySaveState(change(_options.Store.LoadState()));
    }

    private void TrySaveState(LicenceLocalState state)
    {
        try
        {
            _options.Store.SaveState(state);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The next evaluation re-derives what it needs.
        }
    }

    /// <summary>Raises <see cref="StatusChanged" /> on the thread pool if the status changed since the last raise (one pump passes through each status in order; listeners marshal themselves to the user interface).</summary>
    private void ScheduleStatusChanged()
    {
        lock (_eventGate)
        {
            // If a pump is already scheduled, it will pick up this status itself, so no second
            // work item is queued.
            if (_eventPumpScheduled || _disposed || Equals(Volatile.Read(ref _status), _lastRaised))
            {
                return;
            }

            _eventPumpScheduled = true;
        }

        // The static lambda receives the manager as its state argument instead of capturing it.
        _ = ThreadPool.QueueUserWorkItem(static _ => ((LicenceManager)_).RaiseStatusChanges(), this);
    }

    private void RaiseStatusChanges()
    {
        while (true)
        {
            LicenceStatus status;
            lock (_eventGate)
            {
                // Each pass reads the latest published status. If several changes happened before
                // this pass, only the newest is raised.
                status = Volatile.Read(ref _status);
                if (_disposed || Equals(status, _lastRaised))
                {
                    // Cleared under the same lock that sets it, so a change published after this
                    // point queues a new pump.
                    _eventPumpScheduled = false;
                    return;
                }

                // Marked as raised before the invoke, so a status change made during the callback
                // triggers another pass.
                _lastRaised = status;
            }

            try
            {
                // Invoked outside _eventGate, so a listener may call Evaluate, which takes that
                // gate, without blocking on it.
                OnStatusChanged(status);
            }
            catch (Exception exception)
            {
                // A listener's failure doesn't cancel the report of a state change: the next
                // status still follows in order.
                _ = exception;
            }
        }
    }

    /// <summary>
    /// The shared HTTP client for the licence service, with the service client's timeout.
    /// </summary>
    private static HttpClient CreateSharedHttpClient() => new(CreateSharedHandler())
    {
        Timeout = LicenceApiClient.Timeout,
    };

    /// <summary>The HTTP client's handler: the service client's timeout as connect timeout, pooled connections cycled every ten minutes, the operating system's default proxy credentials, automatic decompression, and no redirects.</summary>
    internal static SocketsHttpHandler CreateSharedHandler() => new()
    {
        ConnectTimeout = LicenceApiClient.Timeout,
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        DefaultProxyCredentials = CredentialCache.DefaultCredentials,
        AutomaticDecompression = DecompressionMethods.All,
        AllowAutoRedirect = false,
    };
}
