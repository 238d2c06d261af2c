/*
 * Checks on the ids a numbering set produces, for the warnings the settings bar and the settings
 * window show: ids that can't be file names, and documents renamed to keep their names unique.
 * TryGet reads one id and gives null instead of an exception, for samples taken from a numbering
 * that may not be able to produce it (an overflowing or half-edited set).
 */
using SelsaRel.Core;
using SelsaRel.Core.Numbering;

namespace SelsaRel.App.Services;

/// <summary>Checks of a numbering's ids.</summary>
public static class NumberingChecks
{
    /// <summary>The id <paramref name="read"/> gives; null when it throws.</summary>
    public static string? TryGet(Func<string> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>Whether <paramref name="text"/> holds a character Windows doesn't allow in a file name.</summary>
    public static bool HasInvalidFileNameChars(string? text) =>
        !string.IsNullOrEmpty(text) && text.AsSpan().IndexOfAny(WindowsFileNames.InvalidChars) >= 0;

    /// <summary>The first document id that Windows wouldn't take as a file name; null when there is none.</summary>
    public static string? FirstInvalidFileName(NumberingResult numbering)
    {
        for (int document = 0; document < numbering.Index.Documents.Count; document++)
        {
            if (TryGet(() => numbering.GetDocId(document)) is { } id && WindowsFileNames.GetProblem(id) is not null)
                return id;
        }
        return null;
    }

    /// <summary>How many documents were numbered to keep their names unique, and the first one's id.</summary>
    public static int RenamedDocuments(NumberingResult numbering, out string? firstRenamed)
    {
        var renamed = numbering.RenamedDocuments;
        firstRenamed = renamed.Count > 0 ? TryGet(() => numbering.GetDocId(renamed[0])) : null;
        return renamed.Count;
    }
}
