namespace SelsaRel.Core.Persistence;

/// <summary>
/// The small record a recovery copy carries about itself so a recovery scan can ask what the project file looked like
/// when that content was in it (<paramref name="BasedOn"/>); null means the writer couldn't determine it, and the scan
/// says so.
/// </summary>
public sealed record RecoveryHeader(string RecoveryOf, ProjectFileStamp? BasedOn = null, DateTime? WrittenUtc = null);
