/*
 * Works out once per export run which text stamps go on every output page, then hands out a
 * per-page list on request. The constructor filters the snapshot down to enabled numbering stamps
 * and enabled, non-blank endorsements, parsing each colour once. ForPage then fills in each
 * numbering's page ID for the given index and appends the endorsements unchanged.
 */
using System.Globalization;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;

namespace SelsaRel.Core.Export;

/// <summary>The stamps one export run applies to each output page: the project's enabled numberings,
/// then its enabled endorsements. Built once per run from the snapshot. (ADR-0012)</summary>
internal sealed class StampPlan
{
    // Built once per run: the colour is parsed up front so a malformed configured value
    // falls back to black rather than failing on every page.
    private readonly (NumberingResult Numbering, StampSettings Stamp, uint Colour)[] _schemaStamps;
    /// <summary>
    /// Endorsement text doesn't vary by page, so these stamps are built once and the same instances
    /// are copied into every page's array.
    /// </summary>
    private readonly PageStamp[] _endorsements;

    public StampPlan(ProjectSnapshot snapshot)
    {
        _schemaStamps = snapshot.Numberings
            .Where(n => n.Schema.Stamp.Enabled)
            .Select(n => (n, n.Schema.Stamp, ParseColor(n.Schema.Stamp.Color)))
            .ToArray();
        _endorsements = snapshot.Project.Export.Endorsements
            .Where(e => e.Enabled && !string.IsNullOrWhiteSpace(e.Text))
            .Select(e => new PageStamp(e.Text, e.Position, e.FontSize, e.MarginPt, e.Bold, e.WhiteBackground, ParseColor(e.Color)))
            .ToArray();
    }

    public bool IsEmpty => _schemaStamps.Length + _endorsements.Length == 0;

    /// <summary>The stamps for one output page: schema stamps first, then endorsements.</summary>
    public IReadOnlyList<PageStamp> ForPage(int pageIndex)
    {
        int total = _schemaStamps.Length + _endorsements.Length;
        if (total == 0)
            return [];

        PageStamp[] stamps = new PageStamp[total];
        for (int i = 0; i < _schemaStamps.Length; i++)
        {
            (NumberingResult numbering, StampSettings stamp, uint colour) = _schemaStamps[i];
            stamps[i] = new PageStamp(
                numbering.GetPageId(pageIndex),
                stamp.Position, stamp.FontSize, stamp.MarginPt, stamp.Bold, stamp.WhiteBackground, colour);
        }
        // Endorsements land after the schema stamps: with two numberings and one endorsement the
        // array is [id1, id2, endorsement].
        _endorsements.CopyTo(stamps, _schemaStamps.Length);
        return stamps;
    }

    /// <summary>An "RRGGBB" hex colour as a 0xRRGGBB value. Forgiving, like the rest of reading
    /// hand-edited project JSON: a leading '#' is ignored, and anything unreadable comes
    /// back as black rather than an exception.</summary>
    public static uint ParseColor(string color)
    {
        ReadOnlySpan<char> hex = color.AsSpan().Trim();
        if (hex.StartsWith("#"))
            hex = hex[1..];
        // Exactly six hex digits are required: "#FF8000" becomes 0xFF8000, while "F80" or
        // "FF80001" falls back to 0.
        return hex.Length == 6 && uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value)
            ? value
            : 0;
    }
}
