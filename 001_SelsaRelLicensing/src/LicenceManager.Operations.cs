/*
 * The public operations that change the licence. Activation, refresh and deactivation go through
 * the operation gate, record an attempt before contacting the service, and then act on its answer.
 * Import and local removal work on the store directly. Every installation goes through Install,
 * which verifies the token and refuses to swap a usable licence for one that locks the
 * application. Each result carries the status after the attempt, so even a failure gives the host
 * a fresh view.
 */
namespace SelsaRel.Licensing;

public sealed partial class LicenceManager
{
    /// <summary>
    /// Activates a key against the licence service: the service seats this computer and returns
    /// a signed licence, which is verified and stored on success. The outcome arrives in the
    /// result; a service error ("that key belongs to another account") is an answer, not a
    /// failure, and changes nothing.
    /// </summary>
    public async Task<LicenceOperationResult> ActivateAsync(string key, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Checked before the gate, so a malformed key fails at once without waiting for another
        // operation or contacting the service.
        if (!LicenceKey.TryNormalize(key, out var normalized))
        {
            return Failure("invalid_key", "That isn't a valid licence key. Keys look like UNZR-XXXXX-XXXXX-XXXXX-XXXXX; check it and try again.");
        }

        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Recorded before the call, so the hourly checks back off even when the request fails
            // or throws.
            RecordAttempt();
            var api = await _api.ActivateAsync(normalized, _options.Machine, cancellationToken).ConfigureAwait(false);
            if (!api.Success)
            {
                // The service's code, message and machine list are passed through unchanged, and
                // nothing on this computer changes.
                return Failure(api.ErrorCode, api.Message, api.Machines);
            }

            // A successful answer is relied on to carry a token. online: true selects the state
            // update that records contact with the server.
            return Install(api.Token!, online: true, "Activated.");
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Installs a .unzlic file or pasted token. No network: a licence that isn't valid for this
    /// computer simply fails to verify, and one that would lock the application never replaces
    /// a usable one already here.
    /// </summary>
    public LicenceOperationResult Import(string fileOrTokenText)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A file may repeat the same token. Duplicates are removed with ordinal comparison, so
        // each token is verified only once.
        var candidates = LicenceToken.Find(fileOrTokenText).Distinct(StringComparer.Ordinal).ToList();
        if (candidates.Count == 0)
        {
            return Failure("invalid_token", "No licence found. Choose the .unzlic file from the portal, or paste the whole token (it starts with UNZ1.).");
        }

        // Prefer one that names this computer: a file can carry licences for several, and the
        // first one may name another. Either way Install validates and explains.
        var token = candidates.FirstOrDefault(candidate =>
            LicenceEvaluator.ProblemFor(LicenceToken.Verify(candidate, _keys), _options.Machine) == LicenceProblem.None)
            ?? candidates[0];

        // If no candidate passes, the first one is still handed to Install so that it can report
        // why it fails.
        return Install(token, online: false, "Licence imported.");
    }

    /// <summary>Re-checks the licence against the licence service now and installs the fresh licence it returns. "Couldn't reach the licence service" when there is no network.</summary>
    public Task<LicenceOperationResult> CheckNowAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Uses the same gated path as the background checks, so a manual check waits for one that
        // is already running.
        return RefreshAsync(cancellationToken);
    }

    /// <summary>
    /// Frees this computer's seat and removes the licence from this computer. The licence itself
    /// (and its purchases) is unaffected: this or another computer can activate the same key
    /// again. If the service can't be reached, the seat stays taken and nothing is removed; the
    /// result says so.
    /// </summary>
    public async Task<LicenceOperationResult> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // If the store can't be read, the operation is refused rather than assuming there is
            // no licence.
            if (!TryLoadToken(out var token))
            {
                return Failure("storage", UnreadableOperationMessage);
            }

            if (token is null)
            {
                return Failure("not_activated", "There's no licence on this computer.");
            }

            RecordAttempt();
            var api = await _api.DeactivateAsync(token, cancellationToken).ConfigureAwait(false);
            // not_activated means the service no longer holds this seat, which is what
            // deactivating aims for, so it is handled like success.
            if (api.Success || api.ErrorCode == "not_activated")
            {
                // A null server message clears the stored note. The token is deleted only if it is
                // still the one that was sent.
                LicenceStatus? status = RemoveIfUnchanged(token, serverMessage: null);
                var message = api.Success
                    ? "This computer's seat is free again, and the licence was removed from this computer."
                    : "The service had already freed this computer's seat. The licence was removed from this computer.";
                return new LicenceOperationResult(true, message, null, [], status);
            }

            // The extra advice is added only for network errors; other service errors are shown as
            // the service gave them.
            var remedy = api.IsNetworkError
                ? api.Message + " The seat is still taken: deactivate again when online, or remove the licence here and free the seat in the account portal."
                : api.Message;
            return Failure(api.ErrorCode, remedy, api.Machines);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>Removes the local licence only: the service's seat is left in place. For a computer whose seat cannot be deactivated.</summary>
    public LicenceStatus RemoveLocalLicence()
    {
        LicenceStatus status;

        lock (_sync)
        {
            try
            {
                // A failed delete is tolerated. The evaluation below reads the store again and
                // reports whatever licence remains.
                _options.Store.DeleteToken();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The evaluation below still reports the honest state.
            }

            // Clears any note the service left, so the next status isn't explained by a stale
            // message.
            UpdateStateLocked(state => state with
            {
                LastServerMessage = null,
            });

            status = EvaluateLocked();
        }

        ScheduleStatusChanged();
        return status;
    }

    /// <summary>
    /// The offline-activation request code for this computer and a key (normalized first).
    /// No network.
    /// </summary>
    public string CreateOfflineRequestCode(string key)
    {
        // Unlike the operations, this throws on an invalid key instead of returning a result.
        if (!LicenceKey.TryNormalize(key, out var normalized))
        {
            throw new ArgumentException("That isn't a valid licence key.", nameof(key));
        }

        // The code includes this computer's identifier and name, the application version and the
        // current time from the configured clock.
        return OfflineRequestCode.Create(OfflineRequest.For(
            normalized, _options.Machine.MachineId, _options.Machine.MachineName, _options.AppVersion, _options.Clock()));
    }
}
