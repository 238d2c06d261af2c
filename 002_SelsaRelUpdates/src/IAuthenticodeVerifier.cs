using System.Security.Cryptography.X509Certificates;

namespace SelsaRel.Updates;

/// <summary>How an update download's Authenticode signature checked out.</summary>
internal enum AuthenticodeStatus
{
    /// <summary>It isn't signed at all.</summary>

    NotSigned,

    /// <summary>Signed, but the signature doesn't hold — the file was changed, the certificate is revoked/expired, it chains to no trusted root, or its signer is explicitly distrusted.</summary>

    Invalid,

    /// <summary>Signed and intact: the Windows trust provider vouches for the file, and the signer could be read.</summary>

    Valid,

    /// <summary>No trust provider on this machine could check — Linux/macOS, or Windows can't hand us the API.</summary>

    Unavailable,
}

/// <summary>The verdict on an Authenticode signature, with the detail to show alongside it.</summary>
internal sealed record AuthenticodeResult(AuthenticodeStatus Status, X500DistinguishedName? Signer, string Detail);

/// <summary>
/// Verifies the Authenticode signature on a file. Interface-injected so it can be faked from
/// tests.
/// </summary>
internal interface IAuthenticodeVerifier
{
    /// <summary>Verifies <paramref name="filePath"/>'s Authenticode signature, if any.</summary>
    AuthenticodeResult Verify(string filePath);
}
