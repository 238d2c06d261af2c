/*
 * Describes how one save or copy turned out, and turns its exception into a short reason phrase
 * and a severity flag. Reason and IsSevere both read Error. ReasonFor checks specific exception
 * types first, so the phrases for denied access, timeout, a leftover copy and a missing folder win
 * before the disk-full check. Any other exception falls back to its own message with trailing dots
 * and spaces trimmed. IsDiskFull is shared by both paths, so a full disk is both severe and
 * reported as such.
 */
using System;
using System.Globalization;
using System.IO;

namespace SelsaRel.Core.Persistence;

/// <summary>
/// What one save (or copy) turned out to be – with enough in it for the app to decide how to react, and to say why.
/// </summary>
/// <remarks>
/// <see cref="Reason"/> turns <see cref="Error"/> into a short English phrase that reads after "because" in a
/// rejection or diagnostic message.
/// </remarks>
public sealed record ProjectWriteResult(
    ProjectWriteOutcome Outcome,
    long Revision,
    ProjectFileStamp? Stamp = null,
    Exception? Error = null,
    int Attempts = 0,
    Exception? CleanupError = null,
    string? WrittenTo = null,
    Exception? FallbackCause = null)
{
    /// <summary>
    /// Whether the application should stop trusting the disk this session: <see cref="UnauthorizedAccessException"/>
    /// or a full disk.
    /// </summary>
    public bool IsSevere => Error is UnauthorizedAccessException || IsDiskFull(Error);

    /// <summary>
    /// Why the save didn't land: a short English phrase that reads after "because". Empty when there is no error.
    /// </summary>
    public string Reason => ReasonFor(Error);

    /// <summary>The short-phrase reason <see cref="Reason"/> answers with, for an arbitrary exception (or none).</summary>
    public static string ReasonFor(Exception? error) =>
        error switch
        {
            null => "",
            UnauthorizedAccessException => "access is denied",
            FolderNotAnsweringException folder =>
                string.Create(CultureInfo.CurrentCulture, $"it didn't answer within {folder.Timeout.TotalSeconds:0}\u00a0s"),
            RecoveryCopyInTheWayException => "a recovery copy from an earlier session is there",
            DirectoryNotFoundException => "the folder doesn't exist or can't be reached",
            var e when IsDiskFull(e) => "the disk is full",
            _ => error.Message.TrimEnd('.', ' '),
        };

    /// <summary>Whether <paramref name="exception"/> (or its Win32 code) is out-of-disk-space.</summary>
    public static bool IsDiskFull(Exception? exception) =>
        exception is IOException io && (io.HResult & 0xFFFF) is ErrorHandleDiskFull or ErrorDiskFull;

    /// <summary>
    /// IsDiskFull keeps only the low 16 bits of HResult and compares them with these codes; for
    /// example 0x80070070 masks to 0x70 and matches ErrorDiskFull.
    /// </summary>
    private const int ErrorHandleDiskFull = 0x27;
    /// <summary>
    /// Either code alone is enough for IsDiskFull to answer true, and only for an IOException.
    /// </summary>
    private const int ErrorDiskFull = 0x70;
}
