/*
 * Connects the export engine's writer, metadata, text and OCR interfaces to WorkerPool jobs,
 * blocking each caller until its job's response arrives. The production writer folds every
 * WriteDocument overload into one Write. Write deduplicates sources by id and full path, turns
 * pages into index-based PageRefs and decodes the worker's hex hash back into bytes. The metadata
 * reader caches results in this process by path and password. When a worker cannot parse a file,
 * it falls back to file facts that carry the failure reason. Every adapter reports the pool's
 * worker count as its parallelism.
 */
using SelsaRel.Core.Export;
using SelsaRel.Pdf;
using SelsaRel.Workers.Protocol;

namespace SelsaRel.Workers.Adapters;

/// <summary>The Core writer seam backed by this process's child workers.</summary>
/// <remarks>
/// Every document write and merge runs as an export worker job: pdfium is single-threaded per
/// process, and a stamped export on one thread is exactly the multi-minute export this
/// architecture exists to prevent.
/// </remarks>
internal sealed class WorkerProductionWriter : IPdfProductionWriter
{
    private WorkerPool _pool;

    public WorkerProductionWriter(WorkerPool pool) => _pool = pool;

    /// <summary>There is one worker per logical processor by default (<see cref="WorkerPool.DefaultWorkerCount"/>).</summary>
    public int MaxParallelism => _pool.WorkerCount;

    public bool WaitForCancelledWrites(TimeSpan timeout) => _pool.WaitForCancelledExportJobs(timeout);

    /// <summary>
    /// The overloads chain down to Write, filling in no metadata, no hashes, a stamp check on every
    /// page and no job timeout.
    /// </summary>
    public void WriteDocument(string outputPath, IReadOnlyList<ProductionPage> pages, CancellationToken cancellationToken = default)
        => WriteDocument(outputPath, pages, metadata: null, cancellationToken);

    public void WriteDocument(string outputPath, IReadOnlyList<ProductionPage> pages,
        PdfMetadataPlan? metadata, CancellationToken cancellationToken)
        => WriteDocument(outputPath, pages, metadata, FileHashes.None, cancellationToken);

    public WrittenFile WriteDocument(string outputPath, IReadOnlyList<ProductionPage> pages,
        PdfMetadataPlan? metadata, FileHashes hashes, CancellationToken cancellationToken)
        => WriteDocument(outputPath, pages, metadata, hashes, StampCheck.EveryPage, cancellationToken);

    public WrittenFile WriteDocument(string outputPath, IReadOnlyList<ProductionPage> pages,
        PdfMetadataPlan? metadata, FileHashes hashes, StampCheck stampCheck,
        CancellationToken cancellationToken)
        => Write(outputPath, pages, metadata, hashes, stampCheck, jobTimeout: null, cancellationToken);

    /// <summary>
    /// Only combined writes get a job timeout, sized by CombineTimeout from the page count. A null
    /// page list sizes it as 0 and is then rejected inside Write.
    /// </summary>
    public WrittenFile WriteCombined(string outputPath, IReadOnlyList<ProductionPage> pages,
        PdfMetadataPlan? metadata, CancellationToken cancellationToken)
        => Write(outputPath, pages, metadata, FileHashes.None, StampCheck.EveryPage,
                 _pool.CombineTimeout(pages?.Count ?? 0), cancellationToken);

    /// <summary>
    /// Portfolios are written in this process by PdfPortfolioWriter, not sent to a worker.
    /// </summary>
    public WrittenFile WritePortfolio(string outputPath, PdfPortfolioPlan plan, CancellationToken cancellationToken)
        => PdfPortfolioWriter.Write(outputPath, plan, cancellationToken);

    private WrittenFile Write(string outputPath, IReadOnlyList<ProductionPage> pages,
        PdfMetadataPlan? metadata, FileHashes hashes, StampCheck stampCheck, TimeSpan? jobTimeout, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(outputPath);
        ArgumentNullException.ThrowIfNull(pages);
        // At least one page is required because the first page supplies the path and page index
        // the job is routed by.
        if (pages.Count == 0)
        {
            throw new ArgumentException("A produced document needs at least one page.", nameof(pages));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Worker ids are per-job index tables: copies are the same file, and no id means nothing
        // once the job ends.
        List<SourceRef> sources = [];
        // The key pairs the id with the full path. For example, pages from (7, a.pdf), (7, a.pdf)
        // and (7, b.pdf) give page indexes 0, 0 and 1 into two sources.
        Dictionary<(int Id, string Path), int> sourceIndexes = [];
        List<PageRef> pageRefs = new(pages.Count);
        foreach (ProductionPage page in pages)
        {
            ArgumentNullException.ThrowIfNull(page, nameof(pages));
            ArgumentException.ThrowIfNullOrEmpty(page.SourcePath, nameof(pages));
            string fullPath = Path.GetFullPath(page.SourcePath);
            if (!sourceIndexes.TryGetValue((page.SourceId, fullPath), out int index))
            {
                index = sources.Count;
                sourceIndexes.Add((page.SourceId, fullPath), index);
                // The password is looked up by source id once, when the source is first listed.
                sources.Add(new SourceRef(page.SourceId, fullPath, _pool.PasswordFor(page.SourceId)));
            }

            // Only non-empty stamp lists are copied; otherwise the page is sent with null stamps.
            pageRefs.Add(new PageRef(index, page.SourcePageIndex, page.QuarterTurns,
                page.Stamps is { Count: > 0 } stamps ? stamps.ToList() : null));
        }

        string output = Path.GetFullPath(outputPath);
        WriteDocumentJob job = new()
        {
            OutputPath = output,
            Sources = sources,
            Pages = pageRefs,
            Metadata = metadata,
            Hashes = hashes,
            StampCheck = stampCheck,
        };

        // The asynchronous job is waited on synchronously. The first page's source path and page
        // index and the output path go to the pool alongside the request.
        JobResponse response = _pool.RunAsync(
            JobKind.WriteDocument,
            JobPriority.Export,
            id => new JobRequest { Id = id, Kind = JobKind.WriteDocument, Write = job },
            sources[pageRefs[0].Source].Path,
            pages[0].SourcePageIndex,
            output,
            cancellationToken,
            jobTimeout).GetAwaiter().GetResult();

        WrittenFileInfo? written = response.Written;
        // A reply without write details becomes length -1 with no hash.
        if (written is null)
        {
            return new WrittenFile(-1, null);
        }

        string? hash = written.Sha256;
        // Only a 64-character string, the hex length of a SHA-256 digest, is decoded; any other
        // value gives a null hash.
        return new WrittenFile(written.Length, hash is { Length: 64 } ? Convert.FromHexString(hash) : null)
        {
            StampsNotFitting = written.StampsNotFitting,
            StampedPages = written.StampedPages,
            CheckedPages = written.CheckedPages,
        };
    }
}

/// <summary>Source metadata, read by export workers (pdfium is single-threaded per process).</summary>
/// <remarks>
/// On a UI host the reader lives in SelsaRel.Pdf so page images, OCR and the PDF inspector share
/// it; workers are rebuilt from source and kept in this process instead.
/// </remarks>
internal sealed class WorkerMetadataReader : ISourceMetadataReader
{
    private readonly WorkerPool _pool;
    private readonly SourceMetadataCache _cache;

    public WorkerMetadataReader(WorkerPool pool)
    {
        _pool = pool;
        // The adapter keeps its own 64 MiB metadata cache in this process, separate from each
        // worker's cache.
        _cache = new SourceMetadataCache(64L * 1024 * 1024);
    }

    public int MaxParallelism => _pool.WorkerCount;

    public SourceMetadata Read(int sourceId, string sourcePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourcePath);
        cancellationToken.ThrowIfCancellationRequested();

        string path = Path.GetFullPath(sourcePath);
        string? password = _pool.PasswordFor(sourceId);
        // When KeyFor returns null, there is neither a lookup nor a store, so every such read runs
        // a worker job.
        SourceMetadataCache.Key? key = SourceMetadataCache.KeyFor(path, password);
        if (key is { } cached && _cache.TryGet(cached, out SourceMetadata? hit))
        {
            return hit!;
        }

        SourceMetadata metadata;
        try
        {
            SourceRef source = new(sourceId, path, password);
            JobResponse response = _pool.RunAsync(
                JobKind.ReadMetadata, JobPriority.Export,
                id => new JobRequest { Id = id, Kind = JobKind.ReadMetadata, Source = source },
                path, null, null, cancellationToken).GetAwaiter().GetResult();
            // A response without metadata is treated as invalid data rather than returned as null.
            metadata = response.Metadata
                ?? throw new InvalidDataException("A worker answered a metadata job without metadata.");
        }
        catch (WorkerJobException exception) when (!exception.IsStartFailure)
        {
            // pdfium couldn't open the file: the facts that don't need it are still facts, and
            // the failure rides along instead of being swallowed (see PdfSourceMetadataReader).
            metadata = PdfSourceMetadataReader.ReadFileFacts(path, cancellationToken) with
            {
                ReadFailure = exception.Failure.Reason,
            };
        }

        // Fallback results are cached as well, so a later read with the same key returns the file
        // facts and ReadFailure without running a worker job. Start failures are not caught and
        // propagate to the caller.
        if (key is { } store)
        {
            _cache.Add(store, metadata);
        }

        return metadata;
    }
}

/// <summary>Text extraction as an export job: IO and pdfium stay off the caller's thread.</summary>
internal sealed class WorkerTextExtractor(WorkerPool pool) : ITextExtractor
{
    /// <summary>Reported so the export sizes its pipeline to the pool (<see cref="WorkerPool.WorkerCount"/>).</summary>
    public int MaxParallelism => pool.WorkerCount;

    /// <summary>
    /// Runs with CancellationToken.None, so a started extraction cannot be cancelled from here; a
    /// null text reply becomes an empty string.
    /// </summary>
    public string ExtractPageText(int sourceId, string sourcePath, int sourcePageIndex)
    {
        JobResponse response = pool.RunPageJobAsync(JobKind.ExtractText, sourceId, sourcePath,
            sourcePageIndex, JobPriority.Export, CancellationToken.None).GetAwaiter().GetResult();
        return response.Text ?? "";
    }
}

/// <summary>
/// OCR as export jobs: page-sized requests, one per page, and the format conversion happens
/// again inside the worker (see <see cref="TesseractOcr"/> — rendering is deterministic).
/// </summary>
internal sealed class WorkerOcr(WorkerPool pool) : IPageOcr
{
    /// <summary>Reported so the export sizes its pipeline to the pool (<see cref="WorkerPool.WorkerCount"/>).</summary>
    public int MaxParallelism => pool.WorkerCount;

    /// <summary>
    /// The description and the settings check both come from the pool rather than from a worker
    /// job.
    /// </summary>
    public string Describe(OcrSettings settings) => pool.DescribeOcr(settings);

    public string? CheckSettings(OcrSettings settings) => pool.CheckOcrSettings(settings);

    /// <summary>
    /// Blocks the calling thread until the pool returns the OCR result for this page.
    /// </summary>
    public OcrPageResult Recognize(OcrPageRequest request, OcrSettings settings, CancellationToken cancellationToken)
        => pool.RecognizeCoreAsync(request, settings, JobPriority.Export, cancellationToken)
            .GetAwaiter().GetResult();
}
