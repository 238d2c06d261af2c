using SelsaRel.Core;

namespace SelsaRel.App.Services;

/// <summary>What a committed export writes and reads.</summary>
/// <remarks>
/// The plan is derived once from the picks instead of being asked of the picker at every transition.
/// </remarks>
public sealed record ExportRailPlan(bool ReadsSources, bool WritesText, bool MayOcr)
{
    /// <summary>Whether the bookmark path splits one chosen name per top-level bookmark.</summary>
    public bool IsSplitName { get; init; }

    /// <summary>Whether the plan writes any output PDF; the text-only process is the only run that does not.</summary>
    public bool WritesPdfs { get; init; } = true;

    /// <summary>Whether the run writes the combined output.</summary>
    public bool Combines { get; init; }

    /// <summary>Whether the run writes a portfolio into an existing output folder.</summary>
    public bool WritesPortfolio { get; init; }
}
