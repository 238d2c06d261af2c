namespace SelsaRel.Core.Export;

/// <summary>
/// A file's place inside a volume: its folder, an optional sub-folder, and
/// its name.
/// </summary>
readonly record struct RelativePath(string Folder, string? Subfolder, string FileName);
