/*
 * Turns the text typed in Go to into a 0-based target page and a one-line hint, and resolves again
 * on every change of Text. Resolve tries a '#' document number, then an in-range page number,
 * then, in numbering mode, a page id in every schema with the primary first, and last the page
 * number again. PrimaryId describes whatever page is found. TargetPage, Hint and IsNotFound are
 * always set together from one resolution.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// What Go to jumps to: a page number as shown (1-based), a document number after '#', and -- outside
/// split-name mode -- a page id in any numbering schema. The field resolves while it is being typed, so
/// pressing Enter is never a guess: the question is always answered in the window.
/// </summary>
public sealed partial class GoToViewModel : ObservableObject
{
    private readonly ProjectSession _session;
    private string _text = "";
    private string _hint = "";
    private bool _isNotFound;
    private int? _targetPage;

    public GoToViewModel(ProjectSession session, int currentPage)
    {
        _session = session;
        IsSplitName = session.Project.Mode is ProjectMode.SplitName;
        var pages = session.PageCount;
        // Clamping keeps an out-of-range current page inside 0..pages-1: with 120 pages, a
        // currentPage of 500 reads "page 120 of 120".
        CurrentPosition = pages == 0
            ? "The project has no pages yet."
            : $"Now on page {Math.Clamp(currentPage, 0, pages - 1) + 1:N0} of {pages:N0} · {PrimaryId(Math.Clamp(currentPage, 0, pages - 1))}";
    }

    /* In split-name mode numbering has one place -- the document name and page number of each page -- so the
       window asks for that instead of naming every schema. Numbering mode keeps the alternate-schema search:
       a Bates number is the one people carry. */
    public bool IsSplitName { get; }

    public string InputLabel => IsSplitName
        ? "_Page number or #document"
        : "_Page number, page id or #document";

    public string ExamplesText => IsSplitName
        ? "Examples: 1234 · #45"
        : "Examples: 1234 · ABC0001234 · #45";

    public string Text
    {
        get => _text;
        set
        {
            // Unchanged text returns early and skips resolution; null is stored as "".
            if (!SetProperty(ref _text, value ?? ""))
                return;
            (TargetPage, Hint, IsNotFound) = Resolve(_text);
        }
    }

    /// <summary>The resolution, read back in words: what the typed text points at, or why it does not.</summary>
    public string Hint { get => _hint; private set => SetProperty(ref _hint, value); }

    public bool IsNotFound { get => _isNotFound; private set => SetProperty(ref _isNotFound, value); }

    /// <summary>The 0-based page the typed text points at; null while there is nothing resolvable.</summary>
    public int? TargetPage
    {
        get => _targetPage;
        private set
        {
            // IsResolved is announced only on a real change of the target, which is what the Go
            // button checks before closing.
            if (SetProperty(ref _targetPage, value))
                OnPropertyChanged(nameof(IsResolved));
        }
    }

    /// <summary>Whether the typed text points at a page, so Go can close the window.</summary>
    public bool IsResolved => TargetPage is not null;

    public string CurrentPosition { get; }

    /* '#' then a document number; a number in range -> a page number in display terms; otherwise a page id,
       searched in every numbering schema. A number that matches no id is still tried as a page number. */
    private (int? Page, string Hint, bool NotFound) Resolve(string raw)
    {
        var text = raw.Trim();
        if (text.Length == 0)
            return (null, "", false);
        var pages = _session.PageCount;
        if (pages == 0)
            return (null, "The project has no pages yet.", true);

        if (text[0] == '#')
        {
            var documents = _session.Index.Documents;
            // The text after '#' is parsed like a page number, so "#1,234" means document 1234; a
            // bare "#" or "#abc" gives a prompt rather than a not-found.
            if (!TryParseCount(text[1..], out var n))
                return (null, "Type a document number after #, e.g. #45", false);
            if (n < 1 || n > documents.Count)
                return (null, documents.Count == 0
                    ? "Not found: nothing is unitized yet"
                    : $"Not found: documents are #1–#{documents.Count:N0}", true);
            // Documents are numbered from 1 in the text and indexed from 0 in the list: "#45"
            // reads documents[44] and jumps to its first page.
            var doc = documents[(int)n - 1];
            return (doc.FirstPage, $"→ document #{n:N0} · page {doc.FirstPage + 1:N0} · {PrimaryId(doc.FirstPage)}", false);
        }

        var isNumber = TryParseCount(text, out var number);
        var asPageNumber = isNumber && number >= 1 && number <= pages;
        /* A plain number that happens to be in range is almost always meant as the page number: the page
           number works whatever numbering the project uses. Only a number outside the page range -- or one
           with leading zeros, which only makes sense as an identifier -- is searched as an id first. */
        if (asPageNumber && text[0] != '0')
            return PageHit((int)number - 1);

        if (IsSplitName)
        {
            /* Split names have no second identity to search for: what is typed is the page number or the
               document number. A numeric value that lands inside the project is accepted as the page number;
               one that does not is reported as out of range. */
            if (asPageNumber)
                return PageHit((int)number - 1);
            return isNumber
                ? (null, $"Not found: pages are 1–{pages:N0}", true)
                : (null, "Type a page number, or # and a document number", false);
        }

        /* Search every schema, primary first; the first hit wins. */
        var primary = _session.PrimarySchema;
        // OrderBy is stable, so after the primary schema the others keep their declared order.
        foreach (var schema in _session.Project.Schemas.OrderBy(s => s == primary ? 0 : 1))
        {
            var numbering = _session.GetNumbering(schema);
            // A negative result means no match; the first schema that matches decides the page.
            var byId = numbering.FindPageById(text);
            if (byId >= 0)
            {
                var hint = $"→ page {byId + 1:N0} · {PrimaryId(byId)}";
                // A match in a secondary schema also shows that schema's id, because the primary
                // id alone would not match what was typed.
                if (schema != primary)
                    hint += $" · {schema.Name} {numbering.GetPageId(byId)}";
                return (byId, hint, false);
            }
        }
        // Reached by a leading-zero number that matched no id: "0250" in a 500-page project still
        // lands on page 250.
        if (asPageNumber)
            return PageHit((int)number - 1);
        return isNumber
            ? (null, $"Not found: pages are 1–{pages:N0}", true)
            : (null, "Not found in any numbering schema", true);
    }

    private (int? Page, string Hint, bool NotFound) PageHit(int page)
        => (page, $"→ page {page + 1:N0} · {PrimaryId(page)}", false);

    /// <summary>The page identity everyone uses first -- the Bates number of a numbering project, the
    /// document name of a split-name one -- described for a page that may not be in any document.</summary>
    private string PrimaryId(int page)
    {
        if (IsSplitName)
        {
            var document = _session.Index.DocumentOfPage(page);
            // A negative document index means the page belongs to no document.
            if (document < 0)
                return "excluded";
            try
            {
                // Any exception while reading the names, like an index past the end of the list,
                // falls back to the "document #n" form.
                var names = _session.DocumentNames;
                return document < names.Count ? names[document].Name : $"document #{document + 1:N0}";
            }
            catch (Exception)
            {
                return $"document #{document + 1:N0}";
            }
        }
        // An empty primary id is reported as the page being excluded.
        var id = _session.GetNumbering(null).GetPageId(page);
        return id.Length > 0 ? id : "excluded";
    }

    /* A page number is at most 18 digits; a longer string is junk. Group separators are tolerated -- "1,234"
       and a pasted "1 234" mean 1234 -- because people copy numbers out of reports that group them. */
    private static bool TryParseCount(string text, out long value)
    {
        value = 0;
        // Commas, spaces, no-break spaces and narrow no-break spaces are removed first: "1 234"
        // becomes "1234".
        var digits = text.Trim().Replace(",", "").Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "");
        // Eighteen digits always fit in a long, so the parse cannot overflow; NumberStyles.None
        // and the ASCII-digit check reject signs, decimals and non-ASCII digits.
        return digits.Length is > 0 and <= 18
            && digits.All(char.IsAsciiDigit)
            && long.TryParse(digits, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}
