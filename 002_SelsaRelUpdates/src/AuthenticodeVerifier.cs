/*
 * Declares the three Authenticode outcomes and a verifier interface; Unavailable keeps a check
 * that couldn't run apart from a signature that failed.
 */
namespace SelsaRel.Updates;

/// <summary>How a file's Authenticode signature turned out.</summary>
internal enum AuthenticodeStatus
{
    /// <summary>Signed, and the signature verifies.</summary>
    Valid,

    /// <summary>Unsigned, or the signature doesn't verify.</summary>
    Invalid,

    /// <summary>The signature couldn't be checked.</summary>
    Unavailable
}

/// <summary>Checks a file's Authenticode signature.</summary>
internal interface IAuthenticodeVerifier
{
    AuthenticodeResult Verify(string filePath);
}
