/*
 * Declares the backend contract for writing produced pages to PDF, where only the basic
 * WriteDocument taking a path, pages and token has no body. Each richer WriteDocument overload
 * defaults to calling the next simpler one, dropping its extra argument: the stamp-check overload
 * drops the stamp check, the digest overload drops the hash request, and the metadata overload
 * drops the metadata. A backend therefore writes metadata, digests or stamps only by overriding
 * the matching overload. WriteCombined routes through the stamp-check overload with no digests and
 * every page checked. By default, portfolios throw, parallelism is one, and waiting for cancelled
 * writes succeeds at once.
 */
using System.Collections.Generic;
using System.Threading;

namespace SelsaRel.Core.Export;

/// <summary>
/// Writes produced pages to a PDF. Platform-free. The core works through this
/// seam and has no idea which backend does the writing.
/// </summary>
public interface IPdfProductionWriter
{
    /// <summary>
    /// Writes <paramref name="pages"/> to <paramref name="outputPath"/>,
    /// replacing any file already there. Throws if the output can't be written.
    /// </summary>
    void WriteDocument(string outputPath, IReadOnlyList<ProductionPage> pages, CancellationToken cancellationToken = default);

    /// <summary>
    /// How many physical source documents this writer can read at once. The
    /// default is one; a writer that can safely read several sources in
    /// parallel says so here.
    /// </summary>
    public int MaxParallelism => 1;

    /// <summary>
    /// Waits until any file left open by an unresponsive writer has been
    /// closed, so the output can be copied over, retried, or deleted without
    /// waiting for a finalizer. The default has nothing to wait for.
    /// </summary>
    public bool WaitForCancelledWrites(System.TimeSpan timeout) => true;

    /// <summary>Writes the pages & the document's metadata.</summary>
    void WriteDocument(string outputPath, IReadOnlyList<ProductionPage> pages, PdfMetadataPlan metadata, CancellationToken cancellationToken)
        => WriteDocument(outputPath, pages, cancellationToken);

    /// <summary>
    /// Writes the pages & metadata, then reports what was written — its size
    /// & SHA-256 digest — which the coordinator records without re-reading
    /// what could be gigabytes of output. <paramref name="hashes"/> lists which
    /// digests are wanted. The default reports an unknown size & no digest.
    /// </summary>
    WrittenFile WriteDocument(string outputPath, IReadOnlyList<ProductionPage> pages, PdfMetadataPlan metadata, FileHashes hashes, CancellationToken cancellationToken)
    {
        // Goes through the metadata overload rather than straight to the basic one, so a backend
        // that overrides only the metadata overload still gets its metadata written when called
        // here; the requested hashes are not used on this path.
        WriteDocument(outputPath, pages, metadata, cancellationToken);
        // Minus one and null follow the WrittenFile convention for an unknown size and an
        // uncomputed digest, so a caller can tell this default apart from a real measurement,
        // including a genuinely empty file of length zero.
        return new WrittenFile(-1, null);
    }

    /// <summary>
    /// Writes the pages & metadata, reporting what was written, & stamps each
    /// page as it's written according to <paramref name="stampCheck"/>. A
    /// Bates number may not fit on every page in a run, so the ones that
    /// didn't are collected into the result (its
    /// <see cref="WrittenFile.StampsNotFitting"/>) rather than stopping the
    /// batch.
    /// </summary>
    WrittenFile WriteDocument(string outputPath, IReadOnlyList<ProductionPage> pages, PdfMetadataPlan metadata, FileHashes hashes, StampCheck stampCheck, CancellationToken cancellationToken)
        => WriteDocument(outputPath, pages, metadata, hashes, cancellationToken);

    /// <summary>
    /// Writes one document combined from several — folders 00, 01, 02 running
    /// end to end into a single file — with the page numbering carried across
    /// it all.
    ///
    /// The default writes the pages as one ordinary document, checking the
    /// stamp on every page and computing no digests.
    /// </summary>
    WrittenFile WriteCombined(string outputPath, IReadOnlyList<ProductionPage> pages, PdfMetadataPlan metadata, CancellationToken cancellationToken)
        => WriteDocument(outputPath, pages, metadata, FileHashes.None, StampCheck.EveryPage, cancellationToken);

    /// <summary>
    /// Writes <paramref name="plan"/>'s pages as a cover sheet plus one embedded
    /// file per folder. The default doesn't support portfolios and says so
    /// rather than producing something short.
    /// </summary>
    WrittenFile WritePortfolio(string outputPath, PdfPortfolioPlan plan, CancellationToken cancellationToken)
        => throw new System.NotSupportedException("This PDF writer can't write a PDF portfolio.");
}
