namespace SelsaRel.Core.Editing;

/// <summary>
/// One bookmark read from an imported PDF.
/// </summary>
/// <param name="SourceId">The imported file the bookmark belongs to.</param>
/// <param name="Index">The bookmark's position in the file's outline.</param>
/// <param name="Title">The bookmark's title.</param>
/// <param name="Level">The bookmark's nesting depth.</param>
/// <param name="SourcePageIndex">The 0-based page within the file the bookmark points at.</param>
public sealed record ImportBookmark(int SourceId, int Index, string Title, int Level, int SourcePageIndex);
