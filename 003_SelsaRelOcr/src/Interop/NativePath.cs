/*
 * Encode is the single entry point. On Windows a non-ASCII path goes to EncodeForWindows, which
 * tries the UTF-8 code page, then the ANSI code page, then the short name, and stops at the first
 * that works. Every returned array ends in exactly one zero byte, added by NulTerminated or by
 * sizing the ANSI array one larger. Null means no attempt gave an exact form, and TessdataLocator
 * turns it into an error asking for a plain-letter path.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SelsaRel.Ocr.Interop;

/// <summary>
/// Converts managed paths to NUL-terminated byte strings for native libraries that open files
/// through plain C file APIs. On Windows, those APIs read the process's ANSI code page.
///
/// ASCII paths, and all paths off Windows, are encoded as UTF-8. On Windows, a non-ASCII path is
/// encoded as UTF-8 when the active code page is UTF-8. Otherwise it is encoded in the active
/// ANSI code page without best-fit substitution. If that code page can't spell the path, its 8.3
/// short name is used instead.
/// </summary>
internal static partial class NativePath
{
    private const uint CP_ACP = 0;
    private const uint CP_UTF8 = 65001;
    private const uint WC_NO_BEST_FIT_CHARS = 0x0400;

    /// <summary>
    /// NUL-terminated native form of <paramref name="path"/>, or null when no exact encoding exists.
    /// </summary>
    public static byte[]? Encode(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!OperatingSystem.IsWindows() || Ascii.IsValid(path))
        {
            return NulTerminated(Encoding.UTF8.GetBytes(path));
        }

        return EncodeForWindows(path);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static byte[]? EncodeForWindows(string path)
    {
        if (GetACP() == CP_UTF8)
        {
            return NulTerminated(Encoding.UTF8.GetBytes(path));
        }

        if (TryEncodeAnsi(path) is { } ansi)
        {
            return ansi;
        }

        // The active ANSI code page can't spell it: fall back to the 8.3 alias if that is pure ASCII.
        var shortPath = TryGetShortPath(path);
        // A short name can be missing or still hold non-ASCII characters; either case returns
        // null.
        if (shortPath == null || !Ascii.IsValid(shortPath))
        {
            return null;
        }

        // Ascii.IsValid above guarantees the result is byte-identical to ASCII.GetBytes.
        return NulTerminated(Encoding.ASCII.GetBytes(shortPath));
    }

    private static byte[] NulTerminated(byte[] bytes)
    {
        var terminated = new byte[bytes.Length + 1];
        bytes.CopyTo(terminated, 0);
        return terminated; // trailing zero is the array's initial state
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static unsafe byte[]? TryEncodeAnsi(string path)
    {
        fixed (char* wide = path)
        {
            int rejected = 0;
            // The first call passes a null buffer to get the byte count. rejected is set when any
            // character has no exact mapping, because best-fit replacements are turned off.
            var size = WideCharToMultiByte(CP_ACP, WC_NO_BEST_FIT_CHARS, wide, path.Length, null, 0, null, &rejected);
            if (size <= 0 || rejected != 0)
            {
                return null;
            }

            // path.Length excludes any terminator, so the call never writes one; the extra byte
            // stays zero and ends the string.
            var result = new byte[size + 1];
            fixed (byte* buffer = result)
            {
                // The second call must write exactly the counted bytes with nothing rejected, or
                // null is returned.
                if (WideCharToMultiByte(CP_ACP, WC_NO_BEST_FIT_CHARS, wide, path.Length, buffer, size, null, &rejected) != size || rejected != 0)
                {
                    return null;
                }
            }

            return result;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static unsafe string? TryGetShortPath(string path)
    {
        fixed (char* wide = path)
        {
            // The size query returns the needed length including the terminator; zero means
            // failure, and anything over 32,768 characters is refused.
            var size = GetShortPathNameW(wide, null, 0);
            if (size == 0 || size > 32_768)
            {
                return null; // failed or too long
            }

            var buffer = new char[(int)size];
            fixed (char* output = buffer)
            {
                var written = GetShortPathNameW(wide, output, size);
                // On success the count excludes the terminator, so it must be below the buffer
                // size. Example: a query result of 20 gives a 20-char buffer and a written count
                // of 19. A count at or above size is treated as failure.
                return written > 0 && written < size ? new string(output, 0, (int)written) : null;
            }
        }
    }

    [LibraryImport("kernel32.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static partial uint GetACP();

    [LibraryImport("kernel32.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static unsafe partial int WideCharToMultiByte(
        uint codePage, uint flags, char* wideChars, int wideCharCount,
        byte* multiByte, int multiByteCount, byte* defaultChar, int* usedDefaultChar);

    [LibraryImport("kernel32.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static unsafe partial uint GetShortPathNameW(char* longPath, char* shortPath, uint bufferLength);
}
