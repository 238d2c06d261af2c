/*
 * What a verified licence token says: which licence and key, for which product, edition, major
 * version and computer, and the times that bound it.
 */
namespace SelsaRel.Licensing;

/// <summary>
/// The signed content of a licence token. <see cref="ExpiresAt" /> ends a trial;
/// <see cref="LeaseUntil" /> is the check-in deadline of an online licence and the expiry of an
/// offline licence file.
/// </summary>
public sealed record LicenceClaims(
    string LicenceId,
    string KeyLast4,
    string Product,
    LicenceEdition Edition,
    int MajorVersion,
    int Seats,
    string? Holder,
    string MachineId,
    string MachineName,
    DateTimeOffset IssuedAt,
    DateTimeOffset? ExpiresAt,
    bool Offline,
    DateTimeOffset? LeaseUntil);
