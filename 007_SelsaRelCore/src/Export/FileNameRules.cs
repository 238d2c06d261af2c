/*
 * Gives export code one place for the 255-character name limit and for checking and cleaning names
 * through WindowsFileNames.
 */
using SelsaRel.Core.Numbering;

namespace SelsaRel.Core.Export;

/// <summary>
/// The file name rules exported files follow.
/// </summary>
static class FileNameRules {
    public const int MaxLength = 255;

    public static string? GetProblem(string name) => WindowsFileNames.GetProblem(name);

    public static string Sanitize(string name) => WindowsFileNames.Sanitize(name);
}
