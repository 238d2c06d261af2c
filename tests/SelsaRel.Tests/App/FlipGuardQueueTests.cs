using SelsaRel.App.Services;

namespace SelsaRel.Tests.App;

/// <summary>The map thumbnails' queue: nothing starts while the view moves, then the nearest tiles, a few at a time.</summary>
public sealed class FlipGuardQueueTests
{
    private sealed class ManualTimer : IQuietTimer
    {
        public Action? Tick { get; set; }
        public bool IsRunning { get; private set; }
        public void Start() => IsRunning = true;
        public void Stop() => IsRunning = false;
        public void Fire() { IsRunning = false; Tick?.Invoke(); }
    }

    [Fact]
    public void StartsNearestFirstOnlyWhileQuietAndWithinTheLimit()
    {
        var timer = new ManualTimer();
        var started = new List<string>();
        var distances = new Dictionary<string, double> { ["far"] = 9, ["near"] = 1, ["mid"] = 4, ["gone"] = 0 };
        var queue = new FlipGuardQueue<string>(timer, tile => distances[tile], tile => { started.Add(tile); return true; }, 2);
        timer.Tick = queue.OnQuiet;

        foreach (var tile in new[] { "far", "near", "mid", "gone" }) queue.Add(tile);
        queue.Remove("gone");
        Assert.True(timer.IsRunning);
        Assert.Empty(started);

        timer.Fire();
        Assert.Equal(["near", "mid"], started);
        Assert.Equal(2, queue.InFlight);

        // A move before the next one finishes holds "far" back until the view rests again.
        queue.BreakQuiet();
        queue.Finished();
        Assert.Equal(2, started.Count);
        timer.Fire();
        Assert.Equal(["near", "mid", "far"], started);
        Assert.Equal(0, queue.WaitingCount);
        Assert.Equal(3, queue.StartedCount);
    }
}
