/*
 * Describes one offline activation request by key hash, machine and app version. For builds a
 * request from a normalized key and drops sub-second time, so 12:00:00.750 is stored as 12:00:00.
 * IsFor later tells whether a given key is the one the request was made for.
 */
namespace SelsaRel.Licensing;

using System;
using System.Text.Json;
using System.Text.Unicode;

/// <summary>
/// What an offline request names, without the key itself.
/// </summary>
internal sealed record OfflineRequest(
    string KeyHash,
    string KeyLast4,
    string MachineId,
    string MachineName,
    string AppVersion,
    DateTimeOffset CreatedAt )
{
    /// <summary>
    /// Only the key's hash and last four characters are included.
    /// </summary>
    public static OfflineRequest For(
        string normalizedKey, string machineId, string machineName,
        string appVersion, DateTimeOffset createdAt )
        => new(
            KeyHash: LicenceKey.Hash( normalizedKey ),
            KeyLast4: LicenceKey.Last4( normalizedKey ),
            MachineId: machineId,
            MachineName: machineName,
            AppVersion: appVersion,
            // The request travels through a decimal integer, so keep only whole seconds.
            CreatedAt: DateTimeOffset.FromUnixTimeSeconds( createdAt.ToUnixTimeSeconds() ) );

    /// <summary>
    /// Hashes the given key the same way For did and compares the hashes ordinally, so the key must
    /// be normalized exactly as it was in For.
    /// </summary>
    public bool IsFor( string normalizedKey )
        => string.Equals( KeyHash, LicenceKey.Hash( normalizedKey ), StringComparison.Ordinal );
}
