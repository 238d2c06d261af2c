/*
 * Signals a licence file that exists but could not be read, so callers can handle it apart from
 * one that is absent.
 */
namespace SelsaRel.Licensing;

/// <summary>
/// Thrown by license-store reads when the file EXISTS but could not be read
/// (a file lock — including the transient Cloud Files placeholder share
/// mode — or a permissions error). Distinct from
/// <see cref="FileNotFoundException"/>, so a caller can tell "no licence has
/// ever been written" from "the licence exists but is momentarily locked":
/// only the latter may ride the cached verdict.
/// </summary>
public sealed class LicenceFileUnreadableException : IOException
{
    /// <summary>
    /// The inner exception keeps the underlying lock or permission failure for the caller.
    /// </summary>
    public LicenceFileUnreadableException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
