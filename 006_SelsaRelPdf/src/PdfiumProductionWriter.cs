/*
 * Writes production PDFs with PDFium, retrying a whole document up to three times until every
 * stamped page passes its read-back check and the saved file holds exactly one catalog. Each
 * attempt copies the pages in runs, one source at a time, into a scratch document. There each page
 * is turned, optionally wrapped in q … Q, stamped and, when at risk, reloaded and compared with
 * what was written; only clean runs are copied into the output document. Failures that wrapping or
 * private import can cure are recorded on the catalog's per-source state (PrewrapPages,
 * NeedsPrivateCopy, PrivateCopy) or in allPrivate, and the next attempt reads them. Every PDFium
 * call runs inside PdfiumLibrary.Enter, and methods named …Locked expect that scope to be held
 * already.
 */
using System.Runtime.InteropServices;
using SelsaRel.Core.Export;
using SelsaRel.Pdf.Interop;

namespace SelsaRel.Pdf;

/// <summary>
/// Writes produced PDFs through PDFium: pages are imported from the source via
/// <see cref="PdfSourceCatalog"/> — no re-encoding, no rasterisation — turned as requested, and
/// each produced page gets its stamps appended to its own content.
/// </summary>
/// <remarks>
/// A stamp must never be covered or altered by the page's own content. Pages PDFium can transform
/// get a q … Q wrapper before their stamps are appended; stamped pages are read back through PDFium
/// and checked. If a check fails, the document is not written.
/// </remarks>
public sealed class PdfiumProductionWriter : IPdfProductionWriter
{
    /// <summary>Extra space (PDF points, about 0.7 mm) around text stamps drawn on a white background.</summary>
    internal const float BackgroundPadding = 2;

    /// <summary>Pages of one source are copied in runs of at most this many.</summary>
    private const int MaxImportBatch = 64;

    /// <summary>How many times a document is written before a failed check is final.</summary>
    private const int MaxAttempts = 3;

    /// <summary>
    /// Shared across attempts and calls: per-source wrap requests and private copies stored here
    /// outlive a single WriteDocument.
    /// </summary>
    private readonly PdfSourceCatalog _catalog;

    public PdfiumProductionWriter(PdfSourceCatalog catalog) =>
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));

    /// <summary>
    /// Convenience overloads chain down to the full one, defaulting to no metadata, no hashes and
    /// StampCheck.EveryPage; with StampCheck.EveryPage, FinishPageLocked reads back every page that gets
    /// stamps.
    /// </summary>
    public void WriteDocument(string outputPath, IReadOnlyList<ProductionPage> pages, CancellationToken cancellationToken = default) =>
        WriteDocument(outputPath, pages, metadata: null, cancellationToken);

    public void WriteDocument(string outputPath, IReadOnlyList<ProductionPage> pages, PdfMetadataPlan? metadata, CancellationToken cancellationToken = default) =>
        WriteDocument(outputPath, pages, metadata, FileHashes.None, cancellationToken);

    public WrittenFile WriteDocument(string outputPath, IReadOnlyList<ProductionPage> pages, PdfMetadataPlan? metadata, FileHashes hashes, CancellationToken cancellationToken) =>
        WriteDocument(outputPath, pages, metadata, hashes, StampCheck.EveryPage, cancellationToken);

    public WrittenFile WriteDocument(string outputPath, IReadOnlyList<ProductionPage> pages, PdfMetadataPlan? metadata, FileHashes hashes, StampCheck stampCheck, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(outputPath);
        ArgumentNullException.ThrowIfNull(pages);
        if (pages.Count == 0)
            throw new ArgumentException("A produced document needs at least one page.", nameof(pages));
        cancellationToken.ThrowIfCancellationRequested();

        string fullPath = Path.GetFullPath(outputPath);
        _ = Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

        // An attempt asks for another when some pages must be wrapped before stamping, or when a
        // shared import brought along a second catalog; the last attempt fails instead.
        bool allPrivate = false;

        // The loop has no exit condition of its own; it ends because on the last attempt
        // WriteAttempt never sets reject and so either returns a file or throws. Trace: attempt 1
        // marks pages to wrap and returns null, attempt 2 finds an extra catalog and sets
        // allPrivate, and attempt 3 (MaxAttempts) must succeed or fail.
        for (int attempt = 1; ; attempt++)
        {
            WrittenFile? written = WriteAttempt(fullPath, pages, metadata, hashes, stampCheck,
                ref allPrivate, lastAttempt: attempt == MaxAttempts, cancellationToken);
            if (written is { } w)
                return w;
        }
    }

    /// <summary>
    /// Portfolios bypass the stamping path entirely; PdfPortfolioWriter does all of the work.
    /// </summary>
    public WrittenFile WritePortfolio(string outputPath, PdfPortfolioPlan plan, CancellationToken cancellationToken) =>
        PdfPortfolioWriter.Write(outputPath, plan, cancellationToken);

    /// <summary>
    /// One attempt. Returns the written file, or null when the document has to be written again:
    /// pages whose stamps failed in a way wrapping can fix are marked to be wrapped, or every
    /// source is to be imported privately. The file is written to a temporary path and moved
    /// into place only when complete.
    /// </summary>
    private unsafe WrittenFile? WriteAttempt(
        string fullPath, IReadOnlyList<ProductionPage> pages, PdfMetadataPlan? metadata, FileHashes hashes, StampCheck stampCheck, ref bool allPrivate,
        bool lastAttempt, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(fullPath)!;
        // The temporary file sits in the target's own directory, so the final File.Move is a
        // rename on the same volume; the GUID keeps concurrent writers of the same target apart.
        string temporaryPath = Path.Combine(directory, $"~{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");

        IntPtr newDoc;
        // PdfiumLibrary.Enter scopes access to PDFium; every native call in this class happens
        // inside such a scope.
        using (PdfiumLibrary.Enter()) newDoc = PdfiumNative.FPDF_CreateNewDocument();
        if (newDoc == IntPtr.Zero)
            throw new InvalidOperationException("PDFium could not create a document.");

        // Arrays in ImportedPages are indexed by produced-page position (j), not by source page
        // index.
        var imported = new ImportedPages(pages.Count);
        var outside = new List<int>();    // indexes of pages whose stamps didn't fit
        List<int>? reject = null;         // indexes of pages to be written again, wrapped
        int stamped = 0;
        int checkedPages = 0;
        // Content readers handed out by the catalog for this attempt, collected so the finally
        // block can Trim each one once.
        List<PdfContentReader>? openReaders = null;

        try
        {
            // Each pass handles one run of pages from one source; start advances by the run length
            // that ImportBatch returns.
            for (int start = 0; start < pages.Count; )
            {
                cancellationToken.ThrowIfCancellationRequested();
                IntPtr tempDoc;
                // A fresh scratch document per run, so page indexes inside it run from 0 to batch
                // − 1 and can be mapped back to the produced page as j − start.
                using (PdfiumLibrary.Enter()) tempDoc = PdfiumNative.FPDF_CreateNewDocument();
                if (tempDoc == IntPtr.Zero)
                    throw new InvalidOperationException("PDFium could not create a document.");
                try
                {
                    int batch = ImportBatch(tempDoc, pages, start, allPrivate, imported,
                        stampCheck == StampCheck.AtRiskPages, out var batchReader);
                    // One reader can serve several runs of the same source, so it is added only
                    // once.
                    if (batchReader is not null && !(openReaders ??= new()).Contains(batchReader))
                        openReaders.Add(batchReader);

                    for (int j = start; j < start + batch; j++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        PdfiumProductionWriter.FinishedPage done;
                        using (PdfiumLibrary.Enter())
                            done = FinishPageLocked(tempDoc, j - start, pages[j],
                                imported.Wrapped[j], imported.Private[j], stampCheck, batchReader);
                        if (done.Stamped) stamped++;
                        if (done.Checked) checkedPages++;
                        if (done.Problem is { } problem)
                        {
                            // A problem is final when this is the last attempt, when wrapping was
                            // already requested for this page and did not help, or when wrapping
                            // cannot cure it; otherwise the page is queued to be wrapped next
                            // attempt.
                            if (lastAttempt || imported.WrapRequested[j] || !problem.Wrappable) throw StampCheckFailed(pages[j], problem.Reason);
                            (reject ??= new()).Add(j);
                        }
                        else if (!done.Fits) outside.Add(j);
                    }
                    // Once any page has been rejected, later runs are still stamped and checked so
                    // that every page needing a wrap is found in this attempt, but nothing more is
                    // copied into the output.
                    if (reject is null)
                    {
                        // A null index list imports all pages of the scratch document; inserting
                        // at start appends them, because earlier runs filled exactly start pages.
                        using (PdfiumLibrary.Enter())
                            if (PdfiumNative.FPDF_ImportPagesByIndex(newDoc, tempDoc, null, default, start) == 0)
                                throw new InvalidOperationException("Stamped pages could not be copied into the produced PDF.");
                    }
                    start += batch;
                }
                finally
                {
                    using (PdfiumLibrary.Enter()) PdfiumNative.FPDF_CloseDocument(tempDoc);
                }
            }

            // The page's source page index is stored in its source's PrewrapPages, which
            // ImportBatch reads on the next attempt and which forces that source through its
            // private copy.
            if (reject is not null)
            {
                // The rejected pages are wrapped before stamping in the next attempt.
                using (PdfiumLibrary.Enter())
                    foreach (int index in reject)
                        _catalog.OpenLocked(pages[index].SourceId, pages[index].SourcePath, null).PrewrapPages.Add(pages[index].SourcePageIndex);
                return null;     // the caller retries with whole documents
            }

            cancellationToken.ThrowIfCancellationRequested();
            WrittenFile written;
            // FileMode.CreateNew refuses to reuse an existing file, so a name clash fails instead
            // of overwriting.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite,
                FileShare.None, 64 * 1024))
            {
                // With SHA-256 requested, everything PDFium and the metadata update write passes
                // through the hashing stream before it reaches the file.
                using var hashingStream = hashes.HasFlag(FileHashes.Sha256) ? new HashingWriteStream(stream, true, true) : null;
                Stream writeTarget = (Stream?)hashingStream ?? stream;
                // The counting wrapper sees the saved bytes, and its Count is reported as the
                // number of document catalogs.
                var counting = new CatalogCountingStream(writeTarget);
                using (PdfiumLibrary.Enter()) PdfSaver.Save(newDoc, counting);

                // More than one catalog can only be cured by switching to private imports, which
                // means another attempt: when everything was already private or no source was
                // imported shared, a retry would change nothing, so it throws.
                if (counting.Count > 1)
                {
                    // Importing a shared source copied another document's catalog along. Only
                    // importing every source privately can avoid that; when that is already the
                    // case, or this is the last attempt, the document fails.
                    if (lastAttempt || allPrivate || !imported.AnyShared)
                        throw CatalogCheckFailed(pages, counting.Count);
                    allPrivate = true;
                    // An empty reject list is only a retry signal here; the file written so far is
                    // deleted below.
                    reject = new();
                }
                else
                {
                    if (metadata is not null)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Metadata is written through the same target as the document, after
                        // PDFium's save, and only for a document that passed the catalog check.
                        PdfMetadataUpdate.Apply(writeTarget, metadata);
                    }
                    writeTarget.Flush();
                }
                // Built even on the retry path but discarded there; the length is read after Flush
                // so it includes the metadata bytes.
                written = new WrittenFile(stream.Length, hashingStream?.GetSha256()) { StampsNotFitting = outside.Count > 0 ? outside : null, StampedPages = stamped, CheckedPages = checkedPages };
            }

            if (reject is not null)
            {
                TryDelete(temporaryPath);
                return null;
            }

            // Only a document that passed every check replaces the target; overwrite lets it
            // replace an earlier export.
            File.Move(temporaryPath, fullPath, overwrite: true);
            return written;
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file and lets the original
            // exception propagate.
            TryDelete(temporaryPath);
            throw;
        }
        finally
        {
            // The output document is always closed and readers trimmed, whether the attempt
            // returned a file, asked for a retry or threw.
            using (PdfiumLibrary.Enter()) PdfiumNative.FPDF_CloseDocument(newDoc);
            if (openReaders is not null)
                foreach (var openReader in openReaders) openReader.Trim();
        }
    }

    /// <summary>
    /// Imports the next run — consecutive pages of the same source, at most
    /// <see cref="MaxImportBatch"/> — into <paramref name="document"/> and returns its length.
    /// Sources that carry a signature, pages to be wrapped, and every source once
    /// <paramref name="allPrivate"/> is set are imported from a private copy; all other sources
    /// are imported directly, and get a content reader when <paramref name="wantReader"/> is set.
    /// </summary>
    private unsafe int ImportBatch(IntPtr document, IReadOnlyList<ProductionPage> pages, int start, bool allPrivate, ImportedPages imported, bool wantReader, out PdfContentReader? reader)
    {
        reader = null;
        var first = pages[start];
        int batch = 1;
        // A run grows while the next page has the same SourceId and SourcePath. Example: pages
        // A:0, A:1, B:0 starting at 0 give a run of 2, and the next call starts at 2.
        while (batch < MaxImportBatch && start + batch < pages.Count
            && pages[start + batch].SourceId == first.SourceId
            && pages[start + batch].SourcePath == first.SourcePath)
            batch++;

        int[] indexes = new int[batch];
        for (int i = 0; i < batch; i++)
            indexes[i] = pages[start + i].SourcePageIndex;

        using (PdfiumLibrary.Enter())
        {
            var source = _catalog.OpenLocked(first.SourceId, first.SourcePath, null);
            // The uint cast also rejects negative indexes: −1 becomes a huge value that is never
            // below PageCount.
            foreach (int index in indexes)
                if ((uint)index >= (uint)source.PageCount)
                    throw new ArgumentOutOfRangeException(nameof(pages), index,
                        $"Page {index + 1} doesn't exist in '{source.Path}' ({source.PageCount} page(s)).");

            // Computed once per source and then cached on it; later runs and attempts reuse the
            // result.
            source.NeedsPrivateCopy ??= HasSignedSignatureField(source.Document);

            bool wrap = false;
            for (int i = 0; i < batch; i++)
            {
                // Wrap requests recorded by an earlier attempt for any page in the run push the
                // whole run onto the private copy.
                bool requested = source.PrewrapPages.Contains(indexes[i]);
                imported.WrapRequested[start + i] = requested;
                wrap |= requested;
            }

            IntPtr importDoc;
            if (allPrivate || wrap || source.NeedsPrivateCopy == true)
            {
                _catalog.PrepareToParseLocked(source, indexes, true);
                var copy = source.PrivateCopy ??= PrivateSourceCopy.OpenLocked(source);
                // A positive result from PrepareLocked marks the source so that its later runs
                // also go through the private copy.
                if (copy.PrepareLocked(indexes, source.PrewrapPages.Contains, source.Path) > 0)
                    source.NeedsPrivateCopy = true;
                for (int i = 0; i < batch; i++)
                {
                    // Whether a page is drawn wrapped comes from the copy itself, so
                    // FinishPageLocked skips its own wrapping for that page.
                    imported.Wrapped[start + i] = copy.IsWrapped(indexes[i]);
                    imported.Private[start + i] = true;
                }
                importDoc = copy.Document;
            }
            else
            {
                _catalog.PrepareToParseLocked(source, indexes, false);
                importDoc = source.Document;
                // Remembered for the catalog check: only shared imports can be escaped by retrying
                // with allPrivate.
                imported.AnyShared = true;
                if (wantReader)
                {
                    IntPtr shared = importDoc;
                    // The catalog is given a factory; the local shared keeps the lambda tied to
                    // the source handle read above.
                    reader = _catalog.ContentReaderLocked(source, () => new PdfContentReader(
                        source.Path, source.FileLength, source.LastWriteTimeUtc, source.PageCount,
                        PdfiumNative.FPDF_DocumentHasValidCrossReferenceTable(shared) != 0,
                        PdfiumNative.FPDF_GetSecurityHandlerRevision(shared) != -1));
                }
            }

            // The index array is pinned for the native call; pages are inserted at 0 of the
            // scratch document, which is empty for each run.
            fixed (int* indexBuffer = indexes)
                if (PdfiumNative.FPDF_ImportPagesByIndex(document, importDoc, indexBuffer, new CULong((uint)batch), 0) == 0)
                    throw new InvalidOperationException($"Pages could not be copied from '{source.Path}'.");
        }
        return batch;
    }

    /// <summary>Whether the document holds a signature with contents, a byte range or a sub-filter.</summary>
    private static unsafe bool HasSignedSignatureField(IntPtr document)
    {
        // The size-query calls below pass a null buffer and zero length, so each returns only the
        // byte length of that entry; any non-zero length counts as a signed field.
        int count = PdfiumNative.FPDF_GetSignatureCount(document);
        for (int i = 0; i < count; i++)
        {
            IntPtr signature = PdfiumNative.FPDF_GetSignatureObject(document, i);
            if (signature == IntPtr.Zero)
                continue;
            if (PdfiumNative.FPDFSignatureObj_GetContents(signature, null, default).Value > 0
                || PdfiumNative.FPDFSignatureObj_GetByteRange(signature, null, default).Value > 0
                || PdfiumNative.FPDFSignatureObj_GetSubFilter(signature, null, default).Value > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Turns a copied page as requested, wraps its content in q … Q where PDFium can, and adds the
    /// stamps in document order. Returns whether every stamp fits the page and, when the page was
    /// checked, what the read-back check found. Must be called under the PDFium lock.
    /// </summary>
    private static unsafe FinishedPage FinishPageLocked(IntPtr document, int index, ProductionPage page, bool prewrapped, bool privateCopy, StampCheck stampCheck, PdfContentReader? reader)
    {
        IntPtr pdfPage = LoadCopiedPageLocked(document, index, page);
        try
        {
            // A negative PDFium rotation counts as 0, and QuarterTurns is brought into 0–3 even
            // when negative. Example: existing rotation 3 with QuarterTurns −1 gives (−1 % 4 + 4)
            // % 4 = 3, then (3 + 3) % 4 = 2.
            int rotation = (Math.Max(PdfiumNative.FPDFPage_GetRotation(pdfPage), 0) + (page.QuarterTurns % 4 + 4) % 4) % 4;
            PdfiumNative.FPDFPage_SetRotation(pdfPage, rotation);
            // Pages with nothing drawable are turned only and are counted neither as stamped nor
            // as checked.
            if (!page.Stamps.Any(IsDrawn))
                return new FinishedPage(Fits: true, Problem: null, Stamped: false, Checked: false);

            FsMatrix content = FsMatrix.Identity;
            bool wrapped = prewrapped;
            bool drawnWrapped = prewrapped;
            bool images = false;
            if (!prewrapped)
            {
                images = DrawsImages(pdfPage);
                {
                    // Wrapping uses an identity matrix and no clip, so page geometry stays
                    // unchanged; with images the call is made twice, and wrapped reflects the last
                    // call only.
                    for (int i = 0; i < (images ? 2 : 1); i++)
                        wrapped = PdfiumNative.FPDFPage_TransFormWithClip(pdfPage, &content, null)
                            != 0;
                }
                if (wrapped && images)
                {
                    // When images were wrapped, the page is reloaded so it is drawn from the
                    // regenerated content, and it counts as drawn wrapped.
                    ReloadLocked(document, index, page, ref pdfPage);
                    drawnWrapped = true;
                }
            }

            // The page's bounding box, together with the final rotation, fixes where StampLayout
            // places stamps.
            if (PdfiumNative.FPDF_GetPageBoundingBox(pdfPage, out var minimumBounds) == 0)
                throw new InvalidOperationException($"Page {page.SourcePageIndex + 1} of '{page.SourcePath}' has no usable page box.");
            var layout = new StampLayout(minimumBounds.Left, minimumBounds.Bottom, minimumBounds.Right, minimumBounds.Top, rotation);
            var writtenObjects = new List<StampObject>(page.Stamps.Count * 2);
            // The object count before stamping is the baseline the read-back check compares
            // against.
            int objectCount = PdfiumNative.FPDFPage_CountObjects(pdfPage);
            // With StampCheck.EveryPage every page is treated as at risk and read back; otherwise
            // IsAtRisk decides.
            bool atRisk = stampCheck == StampCheck.EveryPage
                || IsAtRisk(images, privateCopy | prewrapped, wrapped, objectCount, reader, page.SourcePageIndex);
            bool fits = StampLocked(document, pdfPage, layout, page, writtenObjects);
            if (!atRisk)
                return new FinishedPage(fits, Problem: null, Stamped: true, Checked: false);

            // Reloading drops PDFium's in-memory objects so the check sees only what the
            // regenerated content stream parses into.
            ReloadLocked(document, index, page, ref pdfPage);
            var problem = CheckStampsLocked(pdfPage, objectCount, writtenObjects);
            // A placed-but-altered stamp on a page wrapped in memory but not yet drawn wrapped
            // gets one more try: the stamps are removed, the page is reloaded from its wrapped
            // content, and stamping and the check are repeated.
            if (problem is { Placed: true } && wrapped && !drawnWrapped)
            {
                RemoveLastObjectsLocked(pdfPage, writtenObjects.Count, page);
                ReloadLocked(document, index, page, ref pdfPage);
                writtenObjects.Clear();
                objectCount = PdfiumNative.FPDFPage_CountObjects(pdfPage);
                fits = StampLocked(document, pdfPage, layout, page, writtenObjects);
                ReloadLocked(document, index, page, ref pdfPage);
                problem = CheckStampsLocked(pdfPage, objectCount, writtenObjects);
            }
            return new FinishedPage(fits, problem, Stamped: true, Checked: true);
        }
        finally
        {
            // pdfPage can be zero here only when a reload failed after ReloadLocked cleared it.
            if (pdfPage != IntPtr.Zero) PdfiumNative.FPDF_ClosePage(pdfPage);
        }
    }

    /// <summary>
    /// Whether a stamped page must be read back: always when it draws images or was imported
    /// privately or prewrapped, otherwise when <see cref="StampRiskRule.Assess"/> finds a risk.
    /// </summary>
    private static bool IsAtRisk(bool images, bool privateCopy, bool wrapped, int objects, PdfContentReader? reader, int pageIndex)
    {
        // Images and private or prewrapped imports are always checked; without a reader, TryScan
        // is not called and Assess receives null.
        return images || privateCopy || StampRiskRule.Assess(false, false,
            wrapped, objects, reader?.TryScan(pageIndex)) != StampRisk.None;
    }

    /// <summary>
    /// Builds every stamp onto <paramref name="pdfPage"/>, appending each inserted object to
    /// <paramref name="written"/> in document order, and regenerates its content stream. Returns
    /// whether every stamp fits the page.
    /// </summary>
    private static bool StampLocked(IntPtr document, IntPtr pdfPage, StampLayout layout, ProductionPage page, List<StampObject> written)
    {
        bool fits = true;
        foreach (var stamp in page.Stamps)
            fits &= AddStampLocked(document, pdfPage, layout, stamp, written);
        // Content is regenerated once, after all stamps, so the new objects reach the page's
        // content stream together.
        if (PdfiumNative.FPDFPage_GenerateContent(pdfPage) == 0)
            throw new InvalidOperationException($"Stamps could not be written on page {page.SourcePageIndex + 1} of '{page.SourcePath}'.");
        return fits;
    }

    /// <summary>Close and reopen the stamped page so the read-back check sees only the written content.</summary>
    private static void ReloadLocked(IntPtr document, int index, ProductionPage page, ref IntPtr pdfPage)
    {
        PdfiumNative.FPDF_ClosePage(pdfPage);
        pdfPage = IntPtr.Zero;  // never close the same handle twice if the reload below throws
        pdfPage = LoadCopiedPageLocked(document, index, page);
    }

    /// <summary>Removes the last <paramref name="count"/> objects from <paramref name="pdfPage"/>.</summary>
    private static void RemoveLastObjectsLocked(IntPtr pdfPage, int count, ProductionPage page)
    {
        for (int i = 0; i < count; i++)
        {
            // Always the current last object is taken, which relies on the stamps being the most
            // recently appended objects on the page.
            var obj = PdfiumNative.FPDFPage_GetObject(pdfPage, PdfiumNative.FPDFPage_CountObjects(pdfPage) - 1);
            if (obj == IntPtr.Zero || PdfiumNative.FPDFPage_RemoveObject(pdfPage, obj) == 0)
                throw new InvalidOperationException(
                    $"Stamps could not be rewritten on page {page.SourcePageIndex + 1} of '{page.SourcePath}'.");
            // A removed object no longer belongs to the page, so it is destroyed here to free it.
            PdfiumNative.FPDFPageObj_Destroy(obj);
        }
        if (PdfiumNative.FPDFPage_GenerateContent(pdfPage) == 0)
            throw new InvalidOperationException(
                $"Stamps could not be rewritten on page {page.SourcePageIndex + 1} of '{page.SourcePath}'.");
    }

    /// <summary>Loads a page this writer copied into <paramref name="document"/>; a page that can't be loaded means the copy is unusable.</summary>
    private static IntPtr LoadCopiedPageLocked(IntPtr document, int index, ProductionPage page)
    {
        // index is the page's position in the scratch document, not its source page index.
        var pdfPage = PdfiumNative.FPDF_LoadPage(document, index);
        if (pdfPage == IntPtr.Zero)
            throw new InvalidOperationException($"Copied page {page.SourcePageIndex + 1} of '{page.SourcePath}' could not be loaded.");
        return pdfPage;
    }

    /// <summary>
    /// Stamps with empty text or a font size of zero or less are skipped everywhere: in drawing, in
    /// choosing whether to stamp, and in error messages.
    /// </summary>
    private static bool IsDrawn(PageStamp stamp) => !string.IsNullOrEmpty(stamp.Text) && stamp.FontSize > 0;

    /// <summary>Whether the page holds any image object.</summary>
    private static bool DrawsImages(IntPtr pdfPage)
    {
        // Only the page's top-level objects are looked at.
        int count = PdfiumNative.FPDFPage_CountObjects(pdfPage);
        for (int i = 0; i < count; i++)
        {
            if (PdfiumNative.FPDFPageObj_GetType(PdfiumNative.FPDFPage_GetObject(pdfPage, i))
                == (int)PdfPageObjectKind.Image)
                return true;
        }
        return false;
    }

    private static bool AddStampLocked(IntPtr document, IntPtr page, StampLayout layout, PageStamp stamp, List<StampObject> written)
    {
        if (!IsDrawn(stamp))
            return true;

        var text = PdfiumNative.FPDFPageObj_NewTextObj(document, stamp.Bold ? "Helvetica-Bold" : "Helvetica", stamp.FontSize);
        if (text == IntPtr.Zero)
            throw new InvalidOperationException("PDFium could not create a stamp text object.");

        bool inserted = false;
        try
        {
            if (PdfiumNative.FPDFText_SetText(text, stamp.Text) == 0
                || PdfiumNative.FPDFPageObj_GetBounds(text, out var textLeft, out var textBottom, out var textRight, out var textTop) == 0)
                throw new InvalidOperationException($"Stamp text '{stamp.Text}' could not be laid out.");

            // The size is measured on the untransformed text object, before it is placed.
            double width = textRight - textLeft;
            double height = textTop - textBottom;
            (double left, double bottom) = layout.Place(stamp.Position, width, height, stamp.MarginPt);
            // Fits is computed but does not stop drawing; a stamp outside the page is still
            // written.
            bool fits = layout.Fits(left, bottom, width, height);

            if (stamp.WhiteBackground)
            {
                // FPDF_CreateNewRect(0,0,w,h) is the box (0,0)-(w,h): positioning it at (left - pad, bottom - pad)
                // covers measured glyph bounds with BackgroundPadding on every side.
                var rect = PdfiumNative.FPDFPageObj_CreateNewRect(
                    0, 0, (float)width + 2 * BackgroundPadding, (float)height + 2 * BackgroundPadding);
                if (rect == IntPtr.Zero)
                    throw new InvalidOperationException("PDFium could not create a stamp background.");

                // The background is inserted before the text, so the text is drawn over it.
                PdfiumNative.FPDFPageObj_SetFillColor(rect, 255, 255, 255, 255); // white fill
                _ = PdfiumNative.FPDFPath_SetDrawMode(rect, PdfiumNative.FPDF_FILLMODE_WINDING, 0);               // fill only, non-zero winding

                var backMatrix = layout.MatrixAt(left - BackgroundPadding, bottom - BackgroundPadding);
                PdfiumNative.FPDFPageObj_Transform(rect, backMatrix.Item1, backMatrix.Item2, backMatrix.Item3, backMatrix.Item4, backMatrix.Item5, backMatrix.Item6);
                if (PdfiumNative.FPDFPage_InsertObject(page, rect) == 0)
                    throw new InvalidOperationException("PDFium could not add a stamp background.");
                written.Add(StampObject.Of(rect, (int)PdfPageObjectKind.Path));
            }

            // A stamp is always drawn fully opaque.
            PdfiumNative.FPDFPageObj_SetFillColor(text,
                (stamp.ColorRgb >> 16) & 0xFF, (stamp.ColorRgb >> 8) & 0xFF, stamp.ColorRgb & 0xFF, 255);
            // Subtracting the measured glyph origin makes the glyph box, not the text origin, land
            // at (left, bottom): a textBottom of −2 moves the text up by 2.
            var textMatrix = layout.MatrixAt(left - textLeft, bottom - textBottom);
            PdfiumNative.FPDFPageObj_Transform(text, textMatrix.Item1, textMatrix.Item2, textMatrix.Item3, textMatrix.Item4, textMatrix.Item5, textMatrix.Item6);

            // After this the finally leaves the text object to the page; before it, any failure
            // destroys the object here.
            inserted = true;
            if (PdfiumNative.FPDFPage_InsertObject(page, text) == 0)
                throw new InvalidOperationException("PDFium could not add a stamp.");
            // Recorded after insertion so the stored box is the transformed, on-page box the check
            // compares against.
            written.Add(StampObject.Of(text, (int)PdfPageObjectKind.Text));
            return fits;
        }
        finally
        {
            if (!inserted) PdfiumNative.FPDFPageObj_Destroy(text);
        }
    }

    // === Reading the produced file back ==========================================================

    /// <summary>
    /// What PDFium reads back from the stamped page, compared against what <see cref="StampLocked"/>
    /// wrote there: the object count and kinds, each object's box, clip paths, transparency, the
    /// text rendering mode, and marked content left open around the stamps.
    /// </summary>
    private static PdfiumProductionWriter.StampProblem? CheckStampsLocked(IntPtr pdfPage, int before, List<StampObject> written)
    {
        // A shortfall means parsing stopped before the stamps; an excess means the content parsed
        // into objects it was not written with. Example: before 10, two stamps written, after 11
        // reports one of two.
        int after = PdfiumNative.FPDFPage_CountObjects(pdfPage);
        if (after != before + written.Count)
        {
            string reason = after < before + written.Count
                ? $"after writing, PDFium reads back {Math.Clamp(after - before, 0, written.Count)} of the {written.Count} " +
                  "objects the stamps were written as, because the page's own content can't be read to its end (a damaged " +
                  "or unsupported content stream, such as an inline image with an unknown filter), and a reader that stops " +
                  "there also misses the stamps drawn after it"
                : $"after writing, PDFium reads back {after - before - written.Count} object(s) more than the page and its " +
                    "stamps were written with";
            return new StampProblem(reason, Placed: false, Wrappable: true);
        }

        // Kinds are checked for all objects before any box, so a mismatch in object kind is
        // reported first.
        for (int i = 0; i < written.Count; i++)
        {
            var obj = PdfiumNative.FPDFPage_GetObject(pdfPage, before + i);
            if (obj == IntPtr.Zero || PdfiumNative.FPDFPageObj_GetType(obj) != written[i].Type)
                return new StampProblem("after writing, the stamps read back as other kinds of object",
                    Placed: false, Wrappable: true);
        }

        // The first object with a problem decides the result; later objects are not examined.
        for (int i = 0; i < written.Count; i++)
        {
            var obj = PdfiumNative.FPDFPage_GetObject(pdfPage, before + i);
            var s = written[i];
            string? how;
            if (PdfiumNative.FPDFPageObj_GetBounds(obj, out float left, out float bottom, out float right, out float top) == 0
                || !s.HasBounds(left, bottom, right, top))
                how = FormattableString.Invariant(
                    $"moved or resized (at {left:0.##} {bottom:0.##} {right:0.##} {top:0.##} instead of {s.Left:0.##} {s.Bottom:0.##} {s.Right:0.##} {s.Top:0.##})");
            else
            {
                var clip = PdfiumNative.FPDFPageObj_GetClipPath(obj);
                if (clip != IntPtr.Zero && PdfiumNative.FPDFClipPath_CountPaths(clip) > 0)
                    how = "clipped";
                else if (PdfiumNative.FPDFPageObj_HasTransparency(obj) != 0)
                    how = "transparent";
                else if (s.Type == (int)PdfPageObjectKind.Text && PdfiumNative.FPDFTextObj_GetTextRenderMode(obj) != PdfiumNative.FPDF_TEXTRENDERMODE_FILL)
                    how = "in a text mode that doesn't fill them (invisible or outlined)";
                else
                    how = null;
            }

            if (how is not null)
                return new StampProblem("the stamps read back " + how + ": the page's content changes how they are drawn in a way " +
                    "wrapping it in q … Q can't contain (it closes more graphics states than it opens, leaves a path unfinished, " +
                    "or ends in a comment without a line end)",
                    Placed: true, Wrappable: true);
            // Marked content left open is not wrappable, so it fails the document on the first
            // attempt.
            if (PdfiumNative.FPDFPageObj_CountMarks(obj) > 0)
                return new StampProblem("the stamps read back inside marked content the page's content leaves open (a BDC " +
                    "or BMC without its EMC), where text extraction and tagged-PDF readers can replace or skip their text " +
                    "(with the sequence's /ActualText, for example)",
                    Placed: false, Wrappable: false);
        }
        return null;
    }

    private static ProductionCheckException CatalogCheckFailed(IReadOnlyList<ProductionPage> pages, int catalogs) => new(
        $"Catalog check failed: the produced PDF would hold {catalogs} document catalogs, because importing the " +
        $"pages of {string.Join(", ", pages.Select(p => $"'{p.SourcePath}'").Distinct().Take(3))} also copied another " +
        "document's catalog, and with it that document's form fields, bookmarks, attachments and metadata. Nothing was " +
        "written for this document. Print or flatten the source to PDF and export again.");

    private static ProductionCheckException StampCheckFailed(ProductionPage page, string reason) => new(
        $"Stamp check failed on page {page.SourcePageIndex + 1} of '{page.SourcePath}' " +
        $"(stamped {string.Join(", ", page.Stamps.Where(IsDrawn).Select(s => $"'{s.Text}'"))}): {reason}. " +
        "Nothing was written for this document. Re-create that source page (print it to PDF, for example) and " +
        "export again.");

    /// <summary>Deletes a partial output file; the exception that caused the delete is what the caller surfaces.</summary>
    private static void TryDelete(string path)
    {
        // Only file-system errors are swallowed; anything else escapes and replaces the original
        // exception.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// One object a stamp wrote, identified by kind and by its box on the page (left/bottom/right/top)
    /// when it was inserted — what the read-back check compares against the page's objects.
    /// </summary>
    private readonly record struct StampObject(int Type, float Left, float Bottom, float Right, float Top)
    {
        /// <summary>
        /// Bounds are read after the object was transformed and inserted, so they are page
        /// coordinates.
        /// </summary>
        public static StampObject Of(IntPtr obj, int type)
        {
            if (PdfiumNative.FPDFPageObj_GetBounds(obj, out float left, out float bottom, out float right, out float top) == 0)
                throw new InvalidOperationException("PDFium could not measure a stamp.");
            return new StampObject(type, left, bottom, right, top);
        }

        /// <summary>
        /// Whether a reported box is this object's, within float-rounding noise: 0.05 pt plus a
        /// small share of the object's size and of the magnitude of its coordinates.
        /// </summary>
        public bool HasBounds(float left, float bottom, float right, float top)
        {
            // Example: Left 100, Right 140, Bottom 700, Top 712 gives scale 0.007, a horizontal
            // tolerance of 0.05 + 0.08 + 0.007 = 0.137 and a vertical one of 0.05 + 0.024 + 0.007
            // = 0.081.
            double scale = 1e-5 * Math.Max(Math.Max(Math.Abs(Left), Math.Abs(Right)), Math.Max(Math.Abs(Bottom), Math.Abs(Top)));
            double horizontal = 0.05 + 0.002 * Math.Abs(Right - Left) + scale;
            double vertical = 0.05 + 0.002 * Math.Abs(Top - Bottom) + scale;
            return Math.Abs(left - Left) <= horizontal && Math.Abs(right - Right) <= horizontal
                && Math.Abs(bottom - Bottom) <= vertical && Math.Abs(top - Top) <= vertical;
        }
    }

    /// <summary>
    /// One finished page: whether its stamps fit, the read-back problem (null when the page is fine
    /// or wasn't checked), whether it got stamps, and whether it was checked.
    /// </summary>
    private readonly record struct FinishedPage(bool Fits, StampProblem? Problem, bool Stamped, bool Checked);

    /// <summary>
    /// Placed is set when all stamp objects read back with the right kinds but are drawn
    /// differently, which is the case FinishPageLocked retries once on a reloaded wrapped page;
    /// Wrappable lets WriteAttempt queue the page for wrapping instead of failing.
    /// </summary>
    private sealed record StampProblem(string Reason, bool Placed, bool Wrappable);

    /// <summary>Per produced page: whether wrapping was requested, whether it is drawn wrapped, and whether it came from a private copy.</summary>
    private sealed class ImportedPages(int count)
    {
        public bool[] WrapRequested { get; } = new bool[count];
        public bool[] Wrapped { get; } = new bool[count];
        public bool[] Private { get; } = new bool[count];
        /// <summary>
        /// Set when any run in this attempt imported from a shared source document; it decides
        /// whether a catalog failure can be retried with allPrivate.
        /// </summary>
        public bool AnyShared { get; set; }
    }
}
