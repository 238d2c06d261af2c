using System.IO;

namespace SelsaRel.Updates;

/// <summary>
/// Decorates another <see cref="IPackageSignatureCheck"/> with a memory of the verdicts it has
/// handed back — so the real check happens once per staged package, not once per call.
/// </summary>
/// <remarks>
/// <para>
/// Only a real verdict is remembered. A result of
/// <see cref="PackageVerdict.CouldNotCheck"/> is never cached, so a check that couldn't run
/// doesn't pin a package out for the rest of the session: the next call runs the real check.
/// </para>
/// <para>
/// The key is the file (path, length, last-write time): a fresh package staged at the same
/// path is a new file and a new check. <see cref="Moved"/> carries a remembered verdict with
/// its file when it is moved aside — the moved bytes are the same bytes.
/// </para>
/// <para>
/// Safe for concurrent checks.
/// </para>
/// </remarks>
/// <param name="check">The check to decorate; called only for files without a remembered verdict.</param>
internal sealed class PackageVerdictCache(IPackageSignatureCheck check) : IPackageSignatureCheck
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (long Length, DateTime LastWriteUtc, PackageCheckResult Verdict)> _verdicts = new(StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public PackageCheckResult Check(string packagePath)
    {
        if (Stat(packagePath) is not { } stamp)
        {
            // Can't even be stat-ed — nothing real was learned; say so without remembering it.
            return new(PackageVerdict.CouldNotCheck, "the package isn't there any more");
        }

        if (Remembered(packagePath, stamp) is { } remembered)
        {
            return remembered;
        }

        PackageCheckResult result;
        try
        {
            result = check.Check(packagePath);
        }
        catch (Exception ex)
        {
            // Defense in depth — the seam's contract is that it doesn't throw — so a check
            // that breaks anyway withholds rather than crashing or blocking the update.
            UpdateLog.Warn("The package check failed unexpectedly", ex);
            result = new(PackageVerdict.CouldNotCheck, $"the check failed: {ex.GetType().Name}");
        }

        if (result.Verdict != PackageVerdict.CouldNotCheck)
        {
            lock (_gate)
            {
                _verdicts[Path.GetFullPath(packagePath)] = (stamp.Length, stamp.LastWriteUtc, result);
            }
        }

        return result;
    }

    /// <inheritdoc />
    public PackageCheckResult? Cached(string packagePath)
    {
        // Answering from memory only; CouldNotCheck is never stored.
        if (Stat(packagePath) is not { } stamp)
        {
            return null;
        }
        return Remembered(packagePath, stamp);
    }

    /// <summary>
    /// Carries a remembered verdict across a rename, so the new path answers from memory —
    /// only when the file now at <paramref name="to"/> still matches the one remembered.
    /// </summary>
    public void Moved(string from, string to)
    {
        if (Stat(to) is not { } stamp)
        {
            return;
        }
        lock (_gate)
        {
            if (_verdicts.Remove(Path.GetFullPath(from), out (long Length, DateTime LastWriteUtc, PackageCheckResult Verdict) remembered) &&
                remembered.Length == stamp.Length &&
                remembered.LastWriteUtc == stamp.LastWriteUtc)
            {
                _verdicts[Path.GetFullPath(to)] = remembered;
            }
        }
    }

    private PackageCheckResult? Remembered(string packagePath, (long Length, DateTime LastWriteUtc) now)
    {
        lock (_gate)
        {
            return _verdicts.TryGetValue(Path.GetFullPath(packagePath), out (long Length, DateTime LastWriteUtc, PackageCheckResult Verdict) remembered) &&
                remembered.Length == now.Length && remembered.LastWriteUtc == now.LastWriteUtc
                    ? remembered.Verdict
                    : null;
        }
    }

    private static (long Length, DateTime LastWriteUtc)? Stat(string path)
    {
        try
        {
            FileInfo file = new(path);
            return file.Exists ? (file.Length, file.LastWriteTimeUtc) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
