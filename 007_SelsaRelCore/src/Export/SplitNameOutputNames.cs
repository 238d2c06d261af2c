/*
 * The file names of the combined PDF and the portfolio. A blank setting follows the project: it
 * expands to the automatic name, the project's name with the output's own word after it. Names an
 * earlier build stored as its fixed defaults count as automatic too. A typed setting is used as
 * typed, trimmed. Resolve also says what keeps a name from being a Windows file name.
 */
using SelsaRel.Core.Numbering;

namespace SelsaRel.Core.Export;

/// <summary>Expands and checks the names of the Split &amp; Name outputs that take a name.</summary>
public static class SplitNameOutputNames
{
    /// <summary>The word an output's automatic name ends in, and its whole name when there is no project name.</summary>
    private static string Word(SplitNameOutput output) => output == SplitNameOutput.Portfolio ? "Portfolio" : "Combined";

    /// <summary>The name a blank setting stands for: "Project - Combined", or the word alone for a project with no name.</summary>
    public static string Automatic(SplitNameOutput output, SplitNameOutputBasis? basis)
    {
        string project = SplitNaming.CleanTyped(basis?.ProjectName, out _);
        return project.Length > 0 ? project + " - " + Word(output) : Word(output);
    }

    /// <summary>Whether a stored setting follows the project: blank, or an earlier build's fixed default.</summary>
    public static bool IsAutomatic(string? setting, SplitNameOutput output)
        => string.IsNullOrWhiteSpace(setting) || IsLegacyDefault(setting, output);

    /// <summary>Whether <paramref name="name"/> is the fixed default an earlier build stored for the output.</summary>
    public static bool IsLegacyDefault(string? name, SplitNameOutput output)
        => string.Equals(name?.Trim(), Word(output), StringComparison.OrdinalIgnoreCase);

    /// <summary>The file name (without ".pdf") a setting gives: the automatic name when it follows the project, else the setting trimmed.</summary>
    public static string Expand(string? setting, SplitNameOutput output, SplitNameOutputBasis? basis)
        => IsAutomatic(setting, output) ? Automatic(output, basis) : setting!.Trim();

    /// <summary>The expanded name, with <paramref name="problem"/> saying why it can't be a file name, or null when it can.</summary>
    public static string Resolve(string? setting, SplitNameOutput output, SplitNameOutputBasis? basis, out string? problem)
    {
        string name = Expand(setting, output, basis);
        problem = WindowsFileNames.GetProblem(name);
        return name;
    }

    /// <summary>The stored setting of one output.</summary>
    public static string SettingOf(SplitNameSettings settings, SplitNameOutput output)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return output == SplitNameOutput.Portfolio ? settings.PortfolioFileName : settings.CombinedFileName;
    }
}
