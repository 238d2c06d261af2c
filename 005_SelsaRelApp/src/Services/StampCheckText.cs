/*
 * Holds the fixed wording for the stamp check choice on the final export step: the option labels,
 * their hints, the heading and the Review grid row all live here. Only ReviewRow computes
 * anything, choosing between two sentences by the StampCheck value. Any value other than
 * AtRiskPages reads as every page.
 */
using SelsaRel.App.Dialogs;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;

namespace SelsaRel.App.Services;

/// <summary>
/// Words for the final export step's stamp check choice (StampCheck): one home for
/// the option, the review grid's row, and the heading/explanation shown over the
/// same option.
/// </summary>
public static class StampCheckText
{
    public const string Heading = "Stamp check";

    public const string Explanation =
        "After stamping, SelsaRel can read each page back to prove its Bates number and endorsements show as written. "
        + "A page whose stamps don't read back stops the export and is named.";

    /// <summary>
    /// The underscore marks the access key as WPF label text reads it, so this option is reached
    /// with P and the at-risk option with F.
    /// </summary>
    public const string EveryPageLabel = "Check stamps on every _page (safest)";

    public const string EveryPageHint =
        "Every stamped page is read back, so nothing goes unchecked. On text and drawing pages this can cost speed against the choice below.";

    public const string AtRiskLabel = "Check stamps only on pages at risk (_faster)";

    public const string AtRiskHint =
        "Only pages that could hide or move a stamp are read back (images, damaged or unusual content, signed PDFs); every page is stamped the same way. "
        + "Faster only on text and drawing pages without images: scans and pages from some PDF makers (Chrome and Edge, for example) are read back either way.";

    /// <summary>The review grid's value for this choice.</summary>
    public static string ReviewRow(StampCheck check) => check == StampCheck.AtRiskPages
        ? "Only pages at risk are read back (faster): images, damaged or unusual content, signed PDFs"
        : "Every stamped page is read back (safest)";
}
