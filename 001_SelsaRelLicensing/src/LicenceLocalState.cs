/*
 * Holds the licence timestamps and server message kept between runs, plus which EULA version was
 * accepted and when.
 */
namespace SelsaRel.Licensing;

/// <summary>Locally persisted licence state — NOT a secret.</summary>
public sealed record LicenceLocalState(
    DateTimeOffset? LastRefreshOk,
    DateTimeOffset? LastAttempt,
    DateTimeOffset HighWater,
    string? LastServerMessage)
{
    /// <summary>
    /// Empty starts HighWater at DateTimeOffset.MinValue, so any real clock reading compares later;
    /// its Eula is null.
    /// </summary>
    public static LicenceLocalState Empty { get; } = new(null, null, DateTimeOffset.MinValue, null);

    public EulaAcceptance? Eula { get; init; }
}

public sealed record EulaAcceptance(string Version, DateTimeOffset AcceptedAt);
