/*
 * Turns one page of a SessionContext into the current-page panel's bindable captions and flags.
 * Update reads the page's record and the session's UnitizationIndex, then rewrites every property
 * except the text-layer line in one pass, so the panel never mixes two states. An out-of-range
 * index falls back to Clear, which also empties the text-layer line. The text-layer line is set
 * separately through SetTextLayer or ClearTextLayer, and Update leaves it as it was.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.Core;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Unitization;

namespace SelsaRel.App.ViewModels;

/// <summary>
/// What the user is looking at, as display-ready text. This is the one place
/// the page's position, its document, its ribbon and the toggle states are
/// combined, so every caption reads from a single snapshot and the two views
/// can never disagree.
///
/// It derives nothing with UI behavior - a ribbon's colour is decided by the
/// control's trigger, not by a string - so it is plain text and stays testable.
/// </summary>
public sealed partial class CurrentPageViewModel : ObservableObject
{
    public CurrentPageViewModel()
    {
        // Clear is marked MemberNotNull, so this single call gives every non-nullable string
        // property its initial "" or "No pages" value.
        Clear();
    }

    /// <summary>
    /// Each [ObservableProperty] partial property gets a CommunityToolkit.Mvvm-generated body that
    /// raises change notification. The private setters mean only Update, Clear and SetTextLayer can
    /// change the panel.
    /// </summary>
    [ObservableProperty]
    public partial bool HasPage { get; private set; }

    /// <summary>"A1.1", or "" when there is nothing to show.</summary>
    [ObservableProperty]
    public partial string PageId { get; private set; }

    /// <summary>The page's caption - "A1.1" in page view, "ARCH-001" in document view.</summary>
    [ObservableProperty]
    public partial string CaptionId { get; private set; }

    /// <summary>What was going to be the caption but is not - "" when it is.</summary>
    [ObservableProperty]
    public partial string CaptionDetails { get; private set; }

    /// <summary>
    /// Reads like "Page 3 / 10" for a page, and "No pages" after Clear.
    /// </summary>
    [ObservableProperty]
    public partial string PositionText { get; private set; }

    [ObservableProperty]
    public partial string DocumentText { get; private set; }

    [ObservableProperty]
    public partial string SourceText { get; private set; }

    [ObservableProperty]
    public partial string PageNumberText { get; private set; }

    /// <summary>The total on its own, so a caption can put it beside the page number.</summary>
    [ObservableProperty]
    public partial string PageCountText { get; private set; }

    /// <summary>
    /// Holds the effective break from the index, not the page's raw mark.
    /// </summary>
    [ObservableProperty]
    public partial BreakType RibbonKind { get; private set; }

    [ObservableProperty]
    public partial string RibbonText { get; private set; }

    [ObservableProperty]
    public partial bool HasRibbon { get; private set; }

    /// <summary>
    /// True when the page carries a Document mark the pipeline is acting on.
    /// Distinct from RibbonKind, which also reflects a carried-over and a
    /// forced first-document break that are otherwise indistinguishable.
    /// </summary>
    [ObservableProperty]
    public partial bool IsMarkedDocument { get; private set; }

    /// <summary>True when the page carries an Attachment mark the pipeline is acting on.</summary>
    [ObservableProperty]
    public partial bool IsMarkedAttachment { get; private set; }

    [ObservableProperty]
    public partial string RibbonNote { get; private set; }

    [ObservableProperty]
    public partial bool HasRibbonNote { get; private set; }

    [ObservableProperty]
    public partial bool IsExcluded { get; private set; }

    [ObservableProperty]
    public partial string ExcludedNote { get; private set; }

    [ObservableProperty]
    public partial bool HasExcludedNote { get; private set; }

    [ObservableProperty]
    public partial bool IsFlagged { get; private set; }

    [ObservableProperty]
    public partial string Note { get; private set; }

    [ObservableProperty]
    public partial bool HasNote { get; private set; }

    /// <summary>The copyable live-text layer's headline - a count, or where it came from.</summary>
    [ObservableProperty]
    public partial string TextLayerText { get; private set; }

    /// <summary>What is still owed - OCR not run, unavailable, or zero - or "".</summary>
    [ObservableProperty]
    public partial string TextLayerDetail { get; private set; }

    /// <summary>True when the detail is something the reviewer must deal with, not routine status.</summary>
    [ObservableProperty]
    public partial bool TextLayerIsWarning { get; private set; }

    /// <summary>Sets the text-layer line. Styling is the view's, via the warning flag.</summary>
    public void SetTextLayer(string text, string detail, bool isWarning)
    {
        // The three values are stored together so a warning flag never outlives the detail it
        // styles.
        TextLayerText = text;
        TextLayerDetail = detail;
        TextLayerIsWarning = isWarning;
    }

    public void ClearTextLayer()
    {
        SetTextLayer("", "", false);
    }

    /// <summary>Recomputed from the session, never read back out of it.</summary>
    public void Update(SessionContext context, int pageIndex)
    {
        ProjectSession session = context.Session;

        // This also covers an empty session, where every index is out of range. Clear then resets
        // the text-layer line as well.
        if (pageIndex < 0 || pageIndex >= session.PageCount)
        {
            Clear();
            return;
        }

        PageRecord record = session.Pages[pageIndex];
        UnitizationIndex index = session.Index;

        HasPage = true;
        IsExcluded = record.Excluded;
        IsFlagged = record.Flagged;

        // A null note becomes "". With the PageNotes feature off, the note is always empty
        // whatever the record holds.
        Note = ProductFeatures.PageNotes ? record.Note ?? "" : "";
        HasNote = Note.Length > 0;

        // What the selsarel will actually assume here, carries and forced breaks
        // included - the ribbon's colour matches this, not the raw mark. An
        // excluded page has none; inclusion lifting it is what lights it up.
        BreakType opens = index.EffectiveBreak(pageIndex);
        RibbonKind = opens;

        // The raw mark, for the two views' document toggle states.
        IsMarkedDocument = record.Break == BreakType.Document;
        IsMarkedAttachment = record.Break == BreakType.Attachment;

        RibbonText = opens switch
        {
            BreakType.Attachment => "ATTACHMENT",
            BreakType.Document => "NEW DOCUMENT",
            _ => ""
        };

        // Nothing to say when the page is a plain one, or the break is the one
        // the mark says - the ribbon already shows the reviewer's own. These
        // cover the two breaks the algorithm chooses or carries itself, which
        // the colour alone cannot explain (Unitization 4.4).
        HasRibbon = opens != BreakType.None;

        // The note appears only when the effective break differs from the mark. For example, an
        // unmarked page whose effective break is Document reads "The first page always starts a
        // document" at production ordinal 0, and "Carried over from an excluded page" at any other
        // ordinal.
        RibbonNote = opens != BreakType.None && opens != record.Break
            ? index.ProductionOrdinal(pageIndex) == 0
                ? "The first page always starts a document"
                : "Carried over from an excluded page"
            : "";

        HasRibbonNote = RibbonNote.Length > 0;

        // An excluded page never breaks - but what it was carries on to the next
        // included one, so say so rather than leaving the carried break unexplained
        // (Unitization 4.3). Only a real mark produces the line: a page with none
        // has nothing to report, and "There was no …" would teach the error we
        // refuse to show for a plain page.
        ExcludedNote = record.Excluded && record.Break != BreakType.None
            ? $"Its {record.Break.ToString().ToLowerInvariant()} break carries to the next included page"
            : "";

        HasExcludedNote = ExcludedNote.Length > 0;

        // A split gets no identifier while its name is unconfirmed - the identifier
        // is the commitment, and this is where that becomes visible.
        PageId = record.Excluded || context.IsSplitName ? "" : context.Numbering.GetPageId(pageIndex);

        // pageIndex is zero-based and the display is one-based. For example, index 2 of 10 pages
        // shows page 3 of 10, with both numbers formatted through SessionContext.Number.
        PositionText = $"Page {SessionContext.Number(pageIndex + 1)} / {SessionContext.Number(session.PageCount)}";
        SourceText = context.SourcePageText(record);

        // The same two lines as the sidebar's numbering header, kept here too:
        // the current-page panel is the one a reviewer reads mid-review, and a
        // page number that disappears with the tools under auto-hide leaves the
        // two panels showing different pages.
        PageNumberText = SessionContext.Number(pageIndex + 1);
        PageCountText = "of " + SessionContext.Number(session.PageCount);

        // A negative result means no document contains this page, and the else branch reports it
        // as excluded.
        var documentIndex = index.DocumentOfPage(pageIndex);

        if (documentIndex >= 0)
        {
            DocumentUnit document = index.Documents[documentIndex];
            FamilyUnit family = index.Families[document.FamilyIndex];
            string count = SessionContext.Number(documentIndex + 1);

            // For example, documentIndex 4 as attachment 2 of a family with 3 attachments reads
            // "Doc #5 · Attachment 2 of 3". If NameOf returns null, the interpolated name is
            // simply empty.
            DocumentText = context.IsSplitName
                ? $"Doc #{count} · {context.NameOf(documentIndex)?.Name}"
                : document.IsAttachment
                    ? $"Doc #{count} · Attachment {document.OrdinalInFamily} of {family.AttachmentCount}"
                    : $"Doc #{count} · Parent";

            // Inside a document there is no alternate caption to explain, so the detail is
            // cleared.
            CaptionDetails = "";
        }
        else
        {
            // This places an excluded page relative to its neighbours. For example, a result of 1
            // gives "after Doc #2", and a negative result means no document precedes it.
            int previousDocument = index.FindDocumentAtOrBefore(pageIndex);

            DocumentText = "Excluded";
            CaptionDetails = previousDocument >= 0
                ? $"after Doc #{SessionContext.Number(previousDocument + 1)}"
                : "before the first document";
        }

        // Computed for the header too - it chooses the caption's label, and the
        // detail it returns is owed whether or not the toggle is showing.
        CaptionId = record.Excluded ? "Excluded" : context.IsSplitName ? context.NameOf(documentIndex)?.Name ?? "" : PageId;
    }

    /// <summary>
    /// This attribute lets the constructor rely on Clear for nullability. Any new non-nullable
    /// string property must be set below and listed here.
    /// </summary>
    [MemberNotNull(nameof(PageId), nameof(CaptionId), nameof(CaptionDetails), nameof(PositionText),
        nameof(DocumentText), nameof(SourceText), nameof(PageNumberText), nameof(PageCountText),
        nameof(RibbonText), nameof(RibbonNote), nameof(ExcludedNote), nameof(Note),
        nameof(TextLayerText), nameof(TextLayerDetail))]
    private void Clear()
    {
        HasPage = false;
        PageId = "";
        CaptionId = "";
        CaptionDetails = "";
        // This is the only non-empty text in the cleared state, so the panel still says why
        // nothing is shown.
        PositionText = "No pages";
        DocumentText = "";
        SourceText = "";
        PageNumberText = "";
        PageCountText = "";
        // Resetting RibbonKind to None together with HasRibbon keeps the view's ribbon trigger
        // from showing the previous page's colour.
        RibbonKind = BreakType.None;
        IsMarkedDocument = false;
        IsMarkedAttachment = false;
        RibbonText = "";
        HasRibbon = false;
        RibbonNote = "";
        HasRibbonNote = false;
        IsExcluded = false;
        ExcludedNote = "";
        HasExcludedNote = false;
        IsFlagged = false;
        Note = "";
        HasNote = false;
        // Unlike Update, Clear wipes the text-layer line, so a stale count never sits beside "No
        // pages".
        TextLayerText = "";
        TextLayerDetail = "";
        TextLayerIsWarning = false;
    }
}
