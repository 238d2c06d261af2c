/*
 * Batches new-issue announcements: the first new issues are announced at once, and the ones after
 * them only once the interval has passed since the last announcement, all together.
 */
namespace SelsaRel.App.Services;

/// <summary>Decides how many of a run's issues are fresh enough to announce now.</summary>
public sealed class IssueAnnouncementGate
{
    private readonly TimeSpan _interval;
    private int _announced;
    private TimeSpan? _announcedAt;

    /// <param name="interval">The least time between two announcements.</param>
    public IssueAnnouncementGate(TimeSpan interval)
    {
        _interval = interval;
    }

    /// <summary>
    /// The issues to announce now, out of the run's <paramref name="issues"/> so far: those not yet
    /// announced, or zero while the last announcement is less than the interval old.
    /// </summary>
    public int Observe(int issues, TimeSpan now)
    {
        var fresh = issues - _announced;
        if (fresh <= 0 || (_announcedAt is { } at && now - at < _interval))
        {
            return 0;
        }

        _announced = issues;
        _announcedAt = now;
        return fresh;
    }

    /// <summary>Forgets what was announced, for a new run.</summary>
    public void Reset()
    {
        _announced = 0;
        _announcedAt = null;
    }
}
