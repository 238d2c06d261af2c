/*
 * The facts a Split & Name output's automatic name is built from: the project's name, so the
 * combined PDF and the portfolio follow the project when it is renamed or saved under a new name.
 */
using SelsaRel.Core.Model;

namespace SelsaRel.Core.Export;

/// <summary>What the automatic names of the combined PDF and the portfolio expand from.</summary>
/// <param name="ProjectName">The project's name, trimmed; empty when it has none.</param>
public sealed record SplitNameOutputBasis(string ProjectName)
{
    /// <summary>The basis of <paramref name="project"/>'s outputs.</summary>
    public static SplitNameOutputBasis Of(UnitizationProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        return new SplitNameOutputBasis((project.Name ?? "").Trim());
    }
}
