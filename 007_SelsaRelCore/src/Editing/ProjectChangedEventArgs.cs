/*
 * Describes one project change by its kind and an optional page range, all read-only after
 * construction.
 */
namespace SelsaRel.Core.Editing;

/// <summary>
/// Diagnostic <c>EventArgs</c> for <c>ProjectSession.Changed</c>.
/// Subscribers ignore this and pull a fresh snapshot on every firing.
/// </summary>
public sealed class ProjectChangedEventArgs : EventArgs
{
    /// <summary>
    /// FirstPage and LastPage stay -1 when the raising code passes no range.
    /// </summary>
    public ProjectChangedEventArgs(ProjectChangeKind kind, int firstPage = -1, int lastPage = -1)
    {
        Kind = kind;
        FirstPage = firstPage;
        LastPage = lastPage;
    }

    public ProjectChangeKind Kind { get; }
    public int FirstPage { get; }
    public int LastPage { get; }
}
