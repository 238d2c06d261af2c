namespace SelsaRel.Core.Persistence;

/// <summary>
/// One copy of a project header to keep.
/// </summary>
/// <param name="Path"><b>Required.</b> The copy file itself.</param>
/// <param name="ProjectPath">The <c>.unitize</c> the copy belongs to, if known.</param>
/// <param name="FolderMustExist">Whether a missing folder counts as a failure rather than being created.</param>
/// <param name="FallbackPath">
/// The same copy under another folder, for when <see cref="Path"/>'s folder can't be written.
/// </param>
/// <param name="BasedOn">The main file's stamp this copy was written against, if any.</param>
/// <param name="KeepUnknownCopy">Whether an unknown copy already at the target is kept rather than replaced.</param>
public sealed record RecoveryCopyTarget(
    string Path, string? ProjectPath = null, bool FolderMustExist = false, string? FallbackPath = null, ProjectFileStamp? BasedOn = null, bool KeepUnknownCopy = false);
