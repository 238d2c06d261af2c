namespace SelsaRel.Core.Editing;

/// <summary>
/// What the user decided about one bookmark in the import dialog: whether to
/// split there, and under what name.
///
/// The bookmark is identified by <see cref="SourceId"/> and <see cref="Index"/>
/// and looked up again when the split is planned.
/// </summary>
public sealed record BookmarkChoice(int SourceId, int Index, bool Split, string Name);
