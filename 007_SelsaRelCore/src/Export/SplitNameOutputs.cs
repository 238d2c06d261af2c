/*
 * File names a Split & Name export writes besides the documents: its log, named after the project,
 * and the names of the documents inside the portfolio, which has no folders, so names that meet
 * there are numbered "Name (2)".
 */
using System.Globalization;
using SelsaRel.Core.Numbering;

namespace SelsaRel.Core.Export;

/// <summary>The Split &amp; Name export's own file names.</summary>
public static class SplitNameOutputs
{
    /// <summary>The export log's file name, after the project's name ("Export" when it has none).</summary>
    public static string LogFileName(string? projectName)
    {
        string name = SplitNaming.CleanTyped(projectName, out _);
        return ExportLayout.LogFileName(name.Length > 0 ? name : "Export");
    }

    /// <summary>
    /// Each document's name inside the portfolio (without ".pdf"), indexed by document: its own
    /// name, numbered when an earlier document already has it, ignoring case.
    /// <paramref name="renamed"/> lists the documents that were numbered.
    /// </summary>
    public static string[] PortfolioNames(IReadOnlyList<DocumentName> names, out List<int> renamed)
    {
        ArgumentNullException.ThrowIfNull(names);
        renamed = [];
        var taken = new HashSet<string>(names.Select(n => n.Name), StringComparer.OrdinalIgnoreCase);
        var issued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new string[names.Count];
        for (int d = 0; d < names.Count; d++)
        {
            string name = names[d].Name;
            if (!issued.Add(name))
            {
                int count = 2;
                while (taken.Contains(name + " (" + count.ToString(CultureInfo.InvariantCulture) + ")")
                    || !issued.Add(name + " (" + count.ToString(CultureInfo.InvariantCulture) + ")"))
                    count++;
                name += " (" + count.ToString(CultureInfo.InvariantCulture) + ")";
                renamed.Add(d);
            }
            result[d] = name;
        }
        return result;
    }
}
