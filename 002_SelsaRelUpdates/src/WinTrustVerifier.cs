using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SelsaRel.Updates;

/// <summary>
/// On Windows: checks an Authenticode signature with the system trust provider
/// (<c>WinVerifyTrust</c>), and reads the signing certificate's subject out with
/// <see cref="X509Certificate.CreateFromSignedFile(string)"/> only after the provider says the
/// signature is good. Anywhere else the result is <see cref="AuthenticodeStatus.Unavailable"/>.
/// </summary>
internal sealed class WinTrustVerifier : IAuthenticodeVerifier
{
    /// <summary>The chain's revocation couldn't be checked — typically offline with no cached verdict.</summary>
    private const int CRYPT_E_NO_REVOCATION_CHECK = unchecked((int)0x80092012);

    /// <summary>The check itself couldn't reach a revocation distribution point (also offline-shaped).</summary>
    private const int CRYPT_E_REVOCATION_OFFLINE = unchecked((int)0x80092013);

    /// <summary>The revocation function couldn't check the signer's certificate.</summary>
    private const int CERT_E_REVOCATION_FAILURE = unchecked((int)0x800B010E);

    /// <inheritdoc />
    public AuthenticodeResult Verify(string filePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new AuthenticodeResult(
                AuthenticodeStatus.Unavailable,
                Signer: null,
                Detail: "Authenticode signatures can only be checked on Windows");
        }

        try
        {
            return VerifyOnWindows(filePath);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or SEHException)
        {
            // wintrust.dll or WinVerifyTrust couldn't be reached from this process; the package
            // simply goes unverified.
            return new AuthenticodeResult(
                AuthenticodeStatus.Unavailable,
                Signer: null,
                Detail: $"WinVerifyTrust couldn't be called: {ex.Message}");
        }
    }

    [SupportedOSPlatform("windows")]
    private static AuthenticodeResult VerifyOnWindows(string filePath)
    {
        string revocationDetail = "revocation checked";

        // Revocation is checked first; a genuinely revoked signer has to fail it. But "the
        // revocation check couldn't complete" is distinguished from "revoked": then the
        // signature is checked again without revocation.
        int trustError = WinTrust.Verify(filePath, checkRevocation: true);
        if (trustError is CRYPT_E_NO_REVOCATION_CHECK or CRYPT_E_REVOCATION_OFFLINE or CERT_E_REVOCATION_FAILURE)
        {
            UpdateLog.Warn(
                $"The signer's revocation couldn't be checked (0x{trustError:X8}, offline?); checking the signature without it.");
            trustError = WinTrust.Verify(filePath, checkRevocation: false);
            revocationDetail = "revocation not checked: offline";
        }

        if (trustError != 0)
        {
            return new AuthenticodeResult(AuthenticodeStatus.Invalid, Signer: null, Detail: WinTrust.Describe(trustError));
        }

        try
        {
            using X509Certificate signer = X509Certificate.CreateFromSignedFile(filePath);
            using X509Certificate2 signer2 = new(signer);

            return new AuthenticodeResult(
                AuthenticodeStatus.Valid,
                Signer: signer2.SubjectName,
                Detail: revocationDetail);
        }
        catch (CryptographicException ex)
        {
            // The trust provider vouched for the file, but its signer couldn't be read.
            return new AuthenticodeResult(
                AuthenticodeStatus.Invalid,
                Signer: null,
                Detail: $"the signer's certificate couldn't be read: {ex.Message}");
        }
    }
}
