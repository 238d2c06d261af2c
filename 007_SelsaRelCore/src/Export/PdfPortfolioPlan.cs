using System;
using System.Collections.Generic;

namespace SelsaRel.Core.Export;

/// <summary>One file embedded into the portfolio.</summary>
/// <param name="Name">The file's name on disk — used for the part's filename.</param>
/// <param name="Path">The finished part to embed.</param>
/// <param name="Description">Shown beside the file name in the portfolio's list.</param>
public sealed record PdfPortfolioFile(string Name, string Path, string Description);

/// <summary>
/// A PDF portfolio: a cover sheet followed by every finished part as its own
/// embedded file, rather than one joined document — the point is keeping the
/// handoff's folder/file structure intact for whoever opens it, so each part
/// stays the exact file the run produced.
/// </summary>
public sealed record PdfPortfolioPlan(
    IReadOnlyList<PdfPortfolioFile> Files,
    string Title)
{
    /// <summary>
    /// Called after each file's bytes have been embedded, with how many have
    /// been embedded so far.
    /// <c>null</c> when nobody's reporting progress.
    /// </summary>
    public Action<int>? FileEmbedded { get; init; }
}
