namespace SelsaRel.Core.Persistence;

/// <summary>
/// One sidecar that a scan found: its path, when it was written, and the project
/// contents it was taken over — the last two read from its header when it has one.
/// </summary>
/// <param name="Path">The sidecar's own path.</param>
/// <param name="LastWriteTimeUtc">
/// The file's own last write time, the fallback when there is no header to read.
/// Use <see cref="WrittenUtc"/> for the time that takes precedence.
/// </param>
/// <param name="Header">Its header read back, or null for a foreign or unreadable one.</param>
public sealed record RecoveryCopy(string Path, DateTime LastWriteTimeUtc, RecoveryHeader? Header = null)
{
    /// <summary>
    /// When the sidecar was written: the moment recorded in its header, which leaves file
    /// system timestamps — easy to clobber in a copy between machines and folders — out of
    /// the question, and falls back to the file's own time when there is no header to read.
    /// </summary>
    public DateTime WrittenUtc => Header?.WrittenUtc ?? LastWriteTimeUtc;

    /// <summary>
    /// What it was taken over, as recorded in its header — or null when the header records
    /// none, or there is no header (a foreign or unreadable sidecar).
    /// </summary>
    public ProjectFileStamp? BasedOn => Header?.BasedOn;
}

/// <summary>
/// What a recovery scan found: the sidecars, and the folders it could not reach.
/// </summary>
/// <param name="Copies">The sidecars found.</param>
/// <param name="UnreachableFolders">
/// The folders the scan wanted sidecars in but could not reach — which is not the same as
/// finding none, and must not be reported as if it were.
/// </param>
public sealed record RecoveryCopySearch(
    IReadOnlyList<RecoveryCopy> Copies,
    IReadOnlyList<string> UnreachableFolders)
{
    /// <summary>Nothing found and nothing unreachable — the quiet answer from a clean disk.</summary>
    public static RecoveryCopySearch Empty { get; } = new([], []);
}
