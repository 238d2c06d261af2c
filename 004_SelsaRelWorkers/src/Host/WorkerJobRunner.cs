/*
 * Runs one worker's jobs against engines that outlive each job and share a single PDF source
 * catalog. Run dispatches on the job kind. Page jobs pass through PreparePage, which rewrites the
 * path with TestHooks and has WorkerSources open or reuse the source before the extractor or OCR
 * engine reads the page. Document writes prepare every listed source first and then map
 * index-based page references onto those sources. Because every engine holds the same catalog,
 * whatever WorkerSources opens is what the writer, extractor and OCR find by id. AfterJob and
 * CloseIdleSources trim that shared state between jobs, and Dispose releases the OCR engine before
 * the catalog.
 */
using System.IO;
using SelsaRel.Core.Export;
using SelsaRel.Ocr;
using SelsaRel.Pdf;
using SelsaRel.Workers.Protocol;

namespace SelsaRel.Workers.Host;

/// <summary>
/// Runs jobs with this worker's own engines and keeps its parsed PDFs and OCR engine between jobs
/// — the per-page document-request overhead is what dominates small transformer pages, so the
/// cache has to live as long as the process does.
///
/// One instance per worker (and one for the in-process mode), so no two threads use it.
/// </summary>
internal sealed class WorkerJobRunner : IDisposable
{
    /// <summary>
    /// Only Probe reads these tessdata folders; OCR jobs bring their own folders in their settings.
    /// </summary>
    private readonly ConfigureMessage _configuration;
    private readonly WorkerSources _sources;
    private readonly PdfiumProductionWriter _writer;
    private readonly PdfiumTextExtractor _extractor;
    private readonly PdfSourceMetadataReader _metadata;
    /// <summary>
    /// Null until the first OCR job; GetOcr creates it and replaces it when a job names different
    /// tessdata folders.
    /// </summary>
    private TesseractOcr? _ocr;
    /// <summary>
    /// The folder pair _ocr was built with, compared as a value tuple so a change in either folder
    /// triggers a rebuild.
    /// </summary>
    private (string TessdataRoot, string UserTessdataRoot) _ocrFolders;

    /// <summary>How much parsed data a worker keeps across jobs.</summary>
    internal const long ParsedDataBudgetBytes = 64L * 1024 * 1024;

    /// <summary>How much detected metadata a worker keeps across jobs.</summary>
    internal const long MetadataCacheBytes = 4L * 1024 * 1024;

    // A dedicated catalog with enough room: one worker runs one job at a time, and its
    // child contexts carry the page text cache — 64 cold pages can mean a gigabyte.
    private readonly PdfSourceCatalog _catalog = new() { ParsedDataBudgetBytes = ParsedDataBudgetBytes };

    /// <summary>
    /// Every engine receives the same _catalog, so a source opened through _sources is already
    /// parsed when the writer, extractor or metadata reader asks for it by id.
    /// </summary>
    public WorkerJobRunner(ConfigureMessage configuration)
    {
        _configuration = configuration;
        _sources = new WorkerSources(_catalog);
        _writer = new PdfiumProductionWriter(_catalog);
        _extractor = new PdfiumTextExtractor(_catalog);
        _metadata = new PdfSourceMetadataReader(_catalog, MetadataCacheBytes);
    }

    /// <summary>
    /// Builds the capability handshake from the Tesseract probe plus whatever languages the
    /// configured tessdata folders hold. OcrError is set only when the probe reports OCR
    /// unavailable; otherwise the engine version is reported.
    /// </summary>
    public HelloMessage Probe()
    {
        OcrAvailability ocr = TesseractOcr.Probe();

        // Starts empty so that a missing or unreadable tessdata folder still produces a reply,
        // just with no languages.
        IReadOnlyList<string> languages = Array.Empty<string>();
        try
        {
            languages = new TessdataLocator(_configuration.TessdataRoot, _configuration.UserTessdataRoot)
                .AvailableLanguages();
        }
        catch (Exception exception) when (exception is ArgumentException or IOException
            or UnauthorizedAccessException or NotSupportedException)
        {
            // No tessdata yet is a state the OCR screen explains, not a worker failure.
        }

        return new HelloMessage
        {
            ProtocolVersion = ProtocolInfo.Version,
            ProcessId = Environment.ProcessId,
            TesseractVersion = ocr.IsAvailable ? ocr.EngineVersion : null,
            OcrError = ocr.IsAvailable ? null : ocr.Error,
            Languages = languages.ToList(),
        };
    }

    /// <summary>
    /// Cancellation is checked once before dispatch; after that only the callees that receive the
    /// token can stop the job. A job whose kind-specific parameters are null fails through Required
    /// with InvalidDataException.
    /// </summary>
    public JobResponse Run(JobRequest job, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        switch (job.Kind)
        {
            case JobKind.WriteDocument:
            {
                WriteDocumentJob output = Required(job.Write, job);
                WrittenFile file = WriteDocument(output, cancellationToken);
                // The hash is sent as lowercase hex and stays null when the writer produced none;
                // an empty StampsNotFitting list is sent as null rather than as an empty list.
                return new JobResponse
                {
                    Id = job.Id,
                    ProcessId = Environment.ProcessId,
                    Written = new WrittenFileInfo
                    {
                        Length = file.Length,
                        Sha256 = file.Sha256 is { } hash ? Convert.ToHexStringLower(hash) : null,
                        StampsNotFitting = file.StampsNotFitting is { Count: > 0 }
                            ? file.StampsNotFitting.ToList()
                            : null,
                        StampedPages = file.StampedPages,
                        CheckedPages = file.CheckedPages,
                    },
                };
            }

            case JobKind.ExtractText:
            {
                (int sourceId, string path, PageJob page) = PreparePage(job, cancellationToken);
                // Text replies go through Response, so their Number is the default 0.
                return Response(job, text: _extractor.ExtractPageText(sourceId, path, page.PageIndex));
            }

            case JobKind.CountTextLayerChars:
            {
                (int sourceId, string path, PageJob page) = PreparePage(job, cancellationToken);
                string text = _extractor.ExtractPageText(sourceId, path, page.PageIndex);
                // Reads the page text exactly as ExtractText does, but replies only with the count
                // from OcrSettings.CountTextLayerChars.
                return Response(job, number: OcrSettings.CountTextLayerChars(text));
            }

            case JobKind.Ocr:
            {
                // The OCR settings are checked before the page is prepared, because GetOcr needs
                // their tessdata folders to pick or build the engine.
                OcrJobSettings settings = Required(job.Ocr, job);
                (int sourceId, string path, PageJob page) = PreparePage(job, cancellationToken);

                // The engine is fetched on every job so that a folder change rebuilds it. Rotation
                // comes from the page, languages and DPI come from the job, and the text source is
                // always Ocr.
                OcrPageResult result = GetOcr(settings).Recognize(
                    new OcrPageRequest(sourceId, path, page.PageIndex, page.QuarterTurns),
                    new OcrSettings
                    {
                        Source = TextSource.OcrAll,
                        Languages = settings.Languages,
                        Dpi = settings.Dpi,
                    },
                    cancellationToken);

                // Mean confidence travels in Number and any failure travels in OcrFailure, next to
                // whatever text the result carried.
                return new JobResponse
                {
                    Id = job.Id,
                    ProcessId = Environment.ProcessId,
                    Text = result.Text,
                    Number = result.MeanConfidence,
                    OcrFailure = result.Failure,
                };
            }

            case JobKind.Probe:
                // Same handshake as Probe, wrapped in a job response so it can travel through the
                // job channel.
                return new JobResponse
                {
                    Id = job.Id,
                    ProcessId = Environment.ProcessId,
                    Capabilities = Probe(),
                };

            case JobKind.ReadMetadata:
            {
                SourceRef source = Required(job.Source, job);
                // Unlike page jobs, this path is not registered through _sources.Prepare; the
                // metadata reader receives the rewritten path and the password directly.
                string path = TestHooks.Apply(source.Path, job.Kind, cancellationToken);
                return new JobResponse
                {
                    Id = job.Id,
                    ProcessId = Environment.ProcessId,
                    Metadata = _metadata.Read(path, source.Password, cancellationToken),
                };
            }

            default:
                // Job kinds this runner has no case for fail here instead of returning an empty
                // response.
                throw new InvalidOperationException($"Unknown worker job kind '{job.Kind}'.");
        }
    }

    /// <summary>The parent is waiting, so this happens between jobs, never inside one.</summary>
    public void AfterJob() => _sources.Trim();

    /// <summary>Sweeps up the parsed data a job left behind: a batch's tail otherwise sits on it for
    /// the rest of the idle period (<see cref="WorkerPool.IdleTimeout"/>).</summary>
    public void CloseIdleSources(TimeSpan idle) => _sources.CloseIdle(idle);

    /// <summary>
    /// The OCR engine was constructed with _catalog, so it is released first; disposing the catalog
    /// then closes every source still open.
    /// </summary>
    public void Dispose()
    {
        _ocr?.Dispose();
        _catalog.Dispose();
    }

    private WrittenFile WriteDocument(WriteDocumentJob job, CancellationToken cancellationToken)
    {
        // Each path is rewritten once so that preparation, the index lookup and the writer all see
        // the same path.
        List<SourceRef> sources = new(job.Sources.Count);
        foreach (SourceRef source in job.Sources)
        {
            sources.Add(source with
            {
                Path = TestHooks.Apply(source.Path, JobKind.WriteDocument, cancellationToken),
            });
        }

        // Open each source once, up front: the writer then finds every one cached, so parse
        // failures surface before it creates the output file.
        foreach (SourceRef source in sources)
        {
            _sources.Prepare(source);
        }

        // A PageRef points into the job's source list by index; each one becomes a ProductionPage
        // carrying that source's id and rewritten path.
        List<ProductionPage> pages = new(job.Pages.Count);
        foreach (PageRef page in job.Pages)
        {
            // The unsigned cast also catches negative indexes: -1 becomes uint.MaxValue and fails.
            // With three sources, any index of 3 or more is rejected as well.
            if ((uint)page.Source >= (uint)sources.Count)
            {
                // pages.Count + 1 is the one-based position of the page that failed.
                throw new InvalidDataException(
                    $"Page {pages.Count + 1} refers to source {page.Source}, which the job doesn't list.");
            }

            SourceRef source = sources[page.Source];
            // A page without stamps gets an empty array, so the writer never receives null.
            pages.Add(new ProductionPage(source.Id, source.Path, page.PageIndex, page.QuarterTurns,
                page.Stamps ?? Array.Empty<PageStamp>()));
        }

        // Every source is already open in the catalog at this point, so the writer's lookups hit
        // the parsed documents.
        return _writer.WriteDocument(
            job.OutputPath, pages, job.Metadata, job.Hashes, job.StampCheck, cancellationToken);
    }

    /// <summary>Points at the source (the router already resolved any per-worker copy) and
    /// makes sure this worker can open it before the real job runs.</summary>
    private (int SourceId, string Path, PageJob Page) PreparePage(
        JobRequest job, CancellationToken cancellationToken)
    {
        // Page jobs without page parameters fail here, before any file is touched.
        PageJob page = Required(job.Page, job);
        string path = TestHooks.Apply(page.Source.Path, job.Kind, cancellationToken);
        // The entry is prepared under the rewritten path so it matches the path the extractor and
        // OCR are given; the source id itself is unchanged.
        _sources.Prepare(page.Source with { Path = path });
        return (page.Source.Id, path, page);
    }

    /// <summary>
    /// Returns the cached engine while both folders equal the previous job's; the first call always
    /// builds one because _ocr is null.
    /// </summary>
    private TesseractOcr GetOcr(OcrJobSettings settings)
    {
        (string tessdata, string userTessdata) = (settings.TessdataRoot, settings.UserTessdataRoot);
        if (_ocr is not null && _ocrFolders == (tessdata, userTessdata))
        {
            return _ocr;
        }

        // The old engine is released before a replacement is built, so at most one engine is ever
        // held.
        _ocr?.Dispose();

        // Rebuilt when the folders change (a different export). The cache is off: the
        // producing export reuses its own result file, and this worker's lives in the token.
        _ocr = new TesseractOcr(_catalog, new TesseractOptions
        {
            TessdataRoot = settings.TessdataRoot,
            UserTessdataRoot = settings.UserTessdataRoot,
            CacheFolder = null,
            MaxEngines = 1,
        });
        // Stores the pair this engine was built with for the comparison on the next call.
        _ocrFolders = (tessdata, userTessdata);
        return _ocr;
    }

    /// <summary>
    /// Number defaults to 0, so callers that only set text still send a well-formed reply.
    /// </summary>
    private static JobResponse Response(JobRequest job, string? text = null, int number = 0)
        => new() { Id = job.Id, ProcessId = Environment.ProcessId, Text = text, Number = number };

    /// <summary>
    /// Turns a null parameter object into an InvalidDataException that names the job kind and id.
    /// </summary>
    private static T Required<T>(T? part, JobRequest job) where T : class
        => part ?? throw new InvalidDataException($"The {job.Kind} job {job.Id} is missing its parameters.");
}
