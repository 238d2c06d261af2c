/*
 * Suggests a completion for typed text from a fixed list of candidate names. It returns the first
 * candidate, in list order, that strictly extends the text without regard to case.
 */
using System;
using System.Collections.Generic;

namespace SelsaRel.Core.Numbering;

public sealed class NameCompleter
{
    private readonly IReadOnlyList<string> _candidates;

    public NameCompleter(IReadOnlyList<string> candidates)
    {
        _candidates = candidates ?? Array.Empty<string>();
    }

    public IReadOnlyList<string> Candidates => _candidates;

    public string? Complete(string typed)
    {
        if (string.IsNullOrEmpty(typed))
        {
            return null;
        }

        foreach (var candidate in _candidates)
        {
            if (candidate.Length <= typed.Length)
            {
                continue;
            }

            if (!candidate.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (char.IsLowSurrogate(candidate[typed.Length]))
            {
                continue;
            }

            // Keeps the user's own casing for the typed part, so typed "rep" with candidate
            // "Report" gives "report". Candidates of equal length are skipped, as are cuts that
            // would fall inside a surrogate pair.
            return typed + candidate.Substring(typed.Length);
        }

        return null;
    }

    public static NameCompleter None { get; } = new NameCompleter(Array.Empty<string>());
}
