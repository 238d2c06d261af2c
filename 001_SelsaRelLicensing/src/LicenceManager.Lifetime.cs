/*
 * Shuts the manager down once. The flag is set and the timers are disposed under the lock, then
 * the lifetime token is cancelled.
 */
namespace SelsaRel.Licensing;

public sealed partial class LicenceManager
{
    /// <summary>Stops the background timers and the retry timer and cancels an in-flight background check. Later calls do nothing.</summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _startupTimer?.Dispose();
            _hourlyTimer?.Dispose();
            _unreadableRetryTimer?.Dispose();
        }

        // Cancelled outside the lock. Background refreshes see it through the token they were
        // given.
        _lifetime.Cancel();
    }
}
