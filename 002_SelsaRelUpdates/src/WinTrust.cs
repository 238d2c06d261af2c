using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SelsaRel.Updates;

/// <summary>
/// P/Invoke shape for Authenticode signature checking: the <c>WINTRUST_FILE_INFO</c> /
/// <c>WINTRUST_DATA</c> structs and the <c>WinVerifyTrust</c> call
/// (<c>wintrust.dll</c>, <c>WINTRUST_ACTION_GENERIC_VERIFY_V2</c>).
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class WinTrust
{
    // wintrust.h / wtypes.h constants, as the values the API is documented to take.
    private const uint WTD_UI_NONE = 2;

    private const uint WTD_REVOKE_NONE = 0;

    private const uint WTD_REVOKE_WHOLECHAIN = 1;

    private const uint WTD_CHOICE_FILE = 1;

    private const uint WTD_STATEACTION_VERIFY = 0x0000_0001;

    private const uint WTD_STATEACTION_CLOSE = 0x0000_0002;

    private const uint WTD_REVOCATION_CHECK_NONE = 0x0000_0010;

    private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x0000_0080;

    /// <summary>dwProvFlags option: disallow MD2 and MD4.</summary>
    private const uint WTD_DISABLE_MD2_MD4 = 0x0000_2000;

    /// <summary>
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2: 00AAC56B-CD44-11d0-8CC2-00C04FC295EE.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new(0x00AAC56B, 0xCD44, 0x11D0, 0x8C, 0xC2, 0x00, 0xC0, 0x4F, 0xC2, 0x95, 0xEE);

    [LibraryImport("wintrust.dll")]
    private static unsafe partial int WinVerifyTrust(IntPtr hwnd, Guid* action, Data* data);

    /// <summary>Result of <c>WinVerifyTrust</c>: 0 = signature verifies, 0x800B0100 = the file isn't signed. Anything else is a <c>TRUST_E_*</c> code.</summary>
    public static unsafe int Verify(string filePath, bool checkRevocation)
    {
        fixed (char* path = filePath)
        {
            // WINTRUST_FILE_INFO.pcwszFilePath — the NUL-terminated UTF-16 of filePath, which
            // this fixed region keeps pinned and in place for the whole call.
            FileInfo fileInfo = new()
            {
                cbStruct = (uint)sizeof(FileInfo),
                pcwszFilePath = (IntPtr)path,
            };

            Data data = new()
            {
                cbStruct = (uint)sizeof(Data),

                // No UI: this is a silent check.
                dwUIChoice = WTD_UI_NONE,

                // Either the whole chain's revocation is checked, or none of it.
                fdwRevocationChecks = checkRevocation ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,

                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = (IntPtr)(&fileInfo),
                dwStateAction = WTD_STATEACTION_VERIFY,

                // MD2/MD4 are broken outright; a package signed with them isn't accepted.
                // ExcludeRoot checks revocation on every certificate in the chain except the root.
                dwProvFlags = WTD_DISABLE_MD2_MD4 | (checkRevocation ? WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT : WTD_REVOCATION_CHECK_NONE),
            };

            Guid action = GenericVerifyV2;
            int result = WinVerifyTrust(-1, &action, &data);

            // Always close the verify handle, or wintrust keeps state on the file open.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust((IntPtr)(-1), &action, &data);

            return result;
        }

        // HWND is IntPtr. INVALID_HANDLE_VALUE (-1) means "no owner window".
    }

    /// <summary>
    /// A short description of a <c>WinVerifyTrust</c> / <c>HRESULT</c> result code, for a log
    /// line: names the common reasons, and carries the raw code for the rest.
    /// </summary>
    public static string Describe(int status) => (uint)status switch
    {
        // TRUST_E_NOSIGNATURE — the file isn't signed at all.
        0x800B0100 => "it isn't signed",

        // TRUST_E_BAD_DIGEST — the signed hash doesn't match the file.
        0x80096010 => "its signature doesn't match its contents (it was changed after signing)",

        // CERT_E_REVOKED — the signing certificate is revoked.
        0x800B010C => "its signing certificate was revoked",

        // CERT_E_UNTRUSTEDROOT — the chain ends in a root this machine doesn't trust.
        0x800B0109 => "its signature chains to a root certificate Windows doesn't trust",

        // CERT_E_EXPIRED — expired, with no countersignature to carry it past expiry.
        0x800B0101 => "its signing certificate has expired and the signature has no timestamp",

        // TRUST_E_SUBJECT_NOT_TRUSTED — the subject isn't trusted for the requested action.
        0x800B0004 => "Windows doesn't trust its signature",

        // TRUST_E_EXPLICIT_DISTRUST — the signer (or its certificate) is explicitly distrusted.
        0x800B0111 => "its signer is explicitly distrusted on this computer",

        // CRYPT_E_SECURITY_SETTINGS — a local security setting refused the operation.
        0x80092026 => "the signature's security settings (policy) refused it",

        // TRUST_E_SUBJECT_FORM_UNKNOWN — no subject form this provider knows how to verify.
        0x800B0003 => "it isn't a file Windows can check a signature on (not a program)",

        _ => $"its signature isn't valid (0x{status:X8})",
    };

    [StructLayout(LayoutKind.Sequential)]
    private struct Data
    {
        public uint cbStruct;

        public IntPtr pPolicyCallbackData;

        public IntPtr pSIPClientData;

        public uint dwUIChoice;

        public uint fdwRevocationChecks;

        public uint dwUnionChoice;

        public IntPtr pFile;

        public uint dwStateAction;

        public IntPtr hWVTStateData;

        public IntPtr pwszURLReference;

        public uint dwProvFlags;

        public uint dwUIContext;

        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfo
    {
        public uint cbStruct;

        public IntPtr pcwszFilePath;

        public IntPtr hFile;

        public IntPtr pgKnownSubject;
    }
}
