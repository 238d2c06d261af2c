/*
 * Records and reports acceptance of the end-user agreement. The getter prefers an acceptance
 * recorded in this process over the stored one. AcceptEula sets that in-memory value before trying
 * the store, so an acceptance survives a failed write until the process ends.
 */
namespace SelsaRel.Licensing;

public sealed partial class LicenceManager
{
    /// <summary>The recorded acceptance; the host compares <see cref="EulaAcceptance.Version" /> with its bundled document and asks again after an update.</summary>
    public EulaAcceptance? EulaAcceptance
    {
        get
        {
            lock (_sync)
            {
                // The store is read under the lock on every get, unless an in-process acceptance
                // exists.
                return _eulaAcceptedHere ?? _options.Store.LoadState().Eula;
            }
        }
    }

    /// <summary>Records that the end-user agreement version <paramref name="version" /> is accepted; false if the store cannot be written (the acceptance is then kept for this process only), in which case the application should ask again next time.</summary>
    public bool AcceptEula(string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_sync)
        {
            // Stores the trimmed version, stamped with the configured clock.
            var acceptance = new EulaAcceptance(version.Trim(), _options.Clock());
            _eulaAcceptedHere = acceptance;
            try
            {
                _options.Store.SaveState(_options.Store.LoadState() with { Eula = acceptance });
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
