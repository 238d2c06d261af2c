/*
 * Names the documents of a Split & Name project. A document is named by the title on its first
 * page, cleaned for Windows, or else after its source file. With a folder per source the folder is
 * the source's name. Names must be unique within their folder, ignoring case: typed names are
 * reserved first, then each clash gets a counter, "Name (2)", so a source split into several
 * unnamed documents gives "Contract", "Contract (2)" and so on. Such a split continuation is not
 * an adjustment; a name numbered for clashing with another source's or a typed name is, and so is
 * a typed name that had to be cleaned.
 */
using System.Globalization;
using System.Text;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Numbering;

/// <summary>The names and folders of a Split &amp; Name project's documents.</summary>
public static class SplitNaming
{
    /// <summary>Each document's name and folder, indexed by document, unique within each folder.</summary>
    public static IReadOnlyList<DocumentName> Resolve(UnitizationProject project, UnitizationIndex index)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(index);
        SplitNameSettings? settings = project.Export?.SplitName;
        bool titleIsName = settings?.TitleIsName ?? true;
        bool folderPerSource = settings?.Layout == SplitNameLayout.FolderPerSource;
        var documents = index.Documents;

        var wanted = new (string Name, string Folder, bool Typed, string? Problem, int Source)[documents.Count];
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int d = 0; d < documents.Count; d++)
        {
            PageRecord first = project.Pages[documents[d].FirstPage];
            string fallback = Fallback(project.FindSource(first.SourceId));
            string folder = folderPerSource ? fallback : "";
            string? problem = null;
            string typed = titleIsName ? CleanTyped(first.Title, out problem) : "";
            wanted[d] = typed.Length > 0 ? (typed, folder, true, problem, first.SourceId) : (fallback, folder, false, null, first.SourceId);
            if (wanted[d].Typed)
                taken.Add(Key(folder, typed));
        }

        var names = new DocumentName[documents.Count];
        var issued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The source of the first unnamed document issued under each name: its later parts continue it.
        var firstSource = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int d = 0; d < documents.Count; d++)
        {
            var (name, folder, typed, problem, source) = wanted[d];
            string written = name;
            // A typed name keeps its reservation unless an earlier document already holds it; an
            // untyped one also steps over names typed further on.
            for (int count = 2; issued.Contains(Key(folder, written)) || (!typed && taken.Contains(Key(folder, written))); count++)
                written = name + " (" + count.ToString(CultureInfo.InvariantCulture) + ")";
            issued.Add(Key(folder, written));
            bool continuation = !typed && !taken.Contains(Key(folder, name))
                && firstSource.GetValueOrDefault(Key(folder, name), source) == source;
            if (!typed)
                firstSource.TryAdd(Key(folder, name), source);
            bool adjusted = !string.Equals(written, name, StringComparison.Ordinal) && !continuation;
            string note = adjusted
                ? $"Renamed from “{name}”: another document {(folder.Length > 0 ? "in its folder " : "")}has that name."
                : problem ?? "";
            names[d] = new DocumentName(d, written, folder, typed, adjusted || problem != null, note);
        }
        return names;
    }

    /// <summary>The name of a document that has none of its own: its source's file name, cleaned, or <see cref="NamingContext.UnknownSourceName"/>.</summary>
    public static string Fallback(SourceFile? source)
    {
        string name = CleanTyped(NamingContext.FileNameWithoutExtension(source?.Path), out _);
        return name.Length > 0 ? name : NamingContext.UnknownSourceName;
    }

    /// <summary>
    /// A typed name made fit for a Windows file name: whitespace runs become one space, forbidden
    /// characters become '_', it is trimmed, cut to <see cref="SourceNaming.MaxNameLength"/>,
    /// loses trailing dots and steers clear of device names. <paramref name="problem"/> says what
    /// had to change, or is null when nothing did. Empty text gives "" with no problem.
    /// </summary>
    public static string CleanTyped(string? typed, out string? problem)
    {
        problem = null;
        if (string.IsNullOrWhiteSpace(typed))
            return "";
        var builder = new StringBuilder(typed.Length);
        bool invalid = false;
        foreach (char character in typed.Trim())
        {
            if (char.IsWhiteSpace(character))
            {
                if (builder.Length == 0 || builder[^1] != ' ')
                    builder.Append(' ');
                continue;
            }
            invalid |= WindowsFileNames.InvalidChars.Contains(character);
            builder.Append(WindowsFileNames.InvalidChars.Contains(character) ? '_' : character);
        }
        string text = builder.ToString();
        string cut = WindowsFileNames.Cut(text, SourceNaming.MaxNameLength).Trim();
        string trimmed = cut.TrimEnd('.', ' ');
        string clean = WindowsFileNames.AvoidReservedName(trimmed);
        if (invalid)
            problem = "A name can't have \\ / : * ? \" < > |; each became _.";
        else if (cut.Length < text.Length)
            problem = $"A name is kept to {SourceNaming.MaxNameLength} characters; the rest was cut.";
        else if (trimmed.Length < cut.Length)
            problem = "A name can't end with a dot; it was dropped.";
        else if (!string.Equals(clean, trimmed, StringComparison.Ordinal))
            problem = $"Windows keeps “{trimmed}” for a device, so the name became “{clean}”.";
        return clean;
    }

    /// <summary>
    /// What the name box offers for a document: its typed title when it has one, else the name it
    /// is exported under, and the other documents' typed names as completions.
    /// </summary>
    public static NameSuggestion Suggest(
        UnitizationProject project, UnitizationIndex index, IReadOnlyList<DocumentName> names, int documentIndex)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(names);
        string? title = project.Pages[index.Documents[documentIndex].FirstPage].Title;
        bool hadName = !string.IsNullOrWhiteSpace(title);
        string name = hadName ? title!.Trim()
            : documentIndex < names.Count ? names[documentIndex].Name : "";
        var candidates = names.Where(n => n.IsTyped && n.DocumentIndex != documentIndex)
            .Select(n => n.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return new NameSuggestion(name, hadName, candidates);
    }

    private static string Key(string folder, string name) => folder + "/" + name;
}
