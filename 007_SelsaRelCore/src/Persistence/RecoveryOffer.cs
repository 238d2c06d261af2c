namespace SelsaRel.Core.Persistence;

/// <summary>
/// The sidecar worth offering, with the ones it was chosen over.
/// </summary>
/// <param name="Offer">The sidecar to offer.</param>
/// <param name="Older">
/// The rest, so they can be offered as well rather than silently dropped.
/// </param>
public sealed record RecoveryOffer(RecoveryCopy Offer, IReadOnlyList<RecoveryCopy> Older);
