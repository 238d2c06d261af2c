/*
 * One export, from check to finish, built by ProductionExporter for each ExportAsync call. Execute
 * validates the frozen snapshot, reads and hashes the sources, writes one PDF per document (or per
 * page) through the PDF writer with the StampPlan's stamps in the order OrderedWork hands them out,
 * writes one text file per document from the text layer, OCR or both, and then either the DAT, OPT
 * and CSV load files with the JSON manifest and its checksum (a production) or the combined PDF
 * and the portfolio (a Split & Name project), and last the export log. Every file but the PDFs is
 * written to a temporary name and moved into place once complete, the PDF writer does the same,
 * and the manifest is written last, so a cancelled or failed run leaves no file claiming that the
 * production is complete. Steps, counters and issues go to the telemetry, stages to the progress.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Persistence;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Export;

/// <summary>
/// Runs one export of one snapshot. Not reusable: build one per export.
/// </summary>
internal sealed class ExportRun
{
    /// <summary>
    /// Where a portfolio's parts are written while no PDF per document is wanted; deleted once the
    /// portfolio is written. The validator allows for its length in the path checks.
    /// </summary>
    private const string PortfolioPartsFolder = "~portfolio-tmp~";

    private readonly IPdfProductionWriter _pdfWriter;
    private readonly ITextExtractor? _textExtractor;
    private readonly IPageOcr? _ocr;
    private readonly ISourceMetadataReader? _metadataReader;
    private readonly ProjectSnapshot _snapshot;
    private readonly IProgress<ExportProgress>? _progress;
    private readonly ExportTelemetry _telemetry;
    private readonly CancellationToken _cancellationToken;

    private readonly ExportSettings _settings;
    private readonly UnitizationIndex _index;
    private readonly List<PageRecord> _pages;
    private readonly Dictionary<int, SourceFile> _sources = [];
    private readonly ExportLayout _layout;
    private readonly StampPlan _stamps;
    private readonly bool _textExported;

    /// <summary>
    /// Guards the lists below, which the parallel PDF and text work add to.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly List<OcrFailure> _ocrFailures = [];
    private readonly List<int> _lowConfidence = [];
    private readonly List<int> _stampsNotFitting = [];
    private int? _stampedPages, _checkedPages;
    private IReadOnlyDictionary<int, SourceMetadata>? _metadata;
    private IReadOnlyList<SourceHashResult> _sourceResults = [];
    private int _hashedSources;
    private long _hashedBytes;

    public ExportRun(
        IPdfProductionWriter pdfWriter,
        ITextExtractor? textExtractor,
        IPageOcr? ocr,
        ISourceMetadataReader? metadataReader,
        ProjectSnapshot snapshot,
        IProgress<ExportProgress>? progress,
        ExportTelemetry? telemetry,
        CancellationToken cancellationToken)
    {
        _pdfWriter = pdfWriter ?? throw new ArgumentNullException(nameof(pdfWriter));
        _textExtractor = textExtractor;
        _ocr = ocr;
        _metadataReader = metadataReader;
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _progress = progress;
        // A run without a caller's telemetry still counts into one of its own, so the result can
        // be read off the same counters either way.
        _telemetry = telemetry ?? new ExportTelemetry();
        _cancellationToken = cancellationToken;

        _settings = snapshot.Project.Export;
        _index = snapshot.Index;
        _pages = snapshot.Project.Pages;
        foreach (SourceFile source in snapshot.Project.Sources)
            _sources.TryAdd(source.Id, source);
        _layout = new ExportLayout(snapshot);
        _stamps = new StampPlan(snapshot);
        _textExported = ExportValidator.WritesText(_settings, textExtractor is not null);
    }

    private bool IsSplitName => _snapshot.Project.Mode == ProjectMode.SplitName;

    /// <summary>
    /// Runs the export. Throws <see cref="ExportValidationException"/> when the project can't be
    /// exported, <see cref="ExportFailedException"/> when a file can't be written and
    /// <see cref="OperationCanceledException"/> when cancelled.
    /// </summary>
    public ExportResult Execute()
    {
        DateTime startedUtc = DateTime.UtcNow;
        Stopwatch watch = Stopwatch.StartNew();
        try
        {
            return IsSplitName ? ExecuteSplitName(watch) : ExecuteProduction(startedUtc, watch);
        }
        finally
        {
            _telemetry.Finish();
        }
    }

    // --- a production ---------------------------------------------------------------------------

    private ExportResult ExecuteProduction(DateTime startedUtc, Stopwatch watch)
    {
        JsonManifestOptions json = _settings.LoadFile.Json;
        bool hashProduced = json.Enabled && json.IncludeHashes;
        bool hashSources = json.Enabled && json.IncludeSourceHashes;
        string volumeName = _settings.VolumeName;
        string volumeFolder = Path.Combine(_settings.OutputFolder, volumeName);
        int documents = _index.Documents.Count;

        _telemetry.Begin(documents, _index.IncludedPageCount, _layout.ImageFileCount);
        IReadOnlyList<ValidationIssue> warnings = Check();

        // What the volume held before, so the files this run doesn't write again can be listed;
        // an earlier run's manifest and checksum go first, as they no longer describe the volume.
        var manifestFile = new RelativePath(_settings.DataFolderName, null, ExportLayout.ResolveFileName(json.FileNameTemplate, volumeName));
        string manifestPath = ExportLayout.ToDiskPath(volumeFolder, manifestFile);
        DeleteIfPresent(ProductionManifest.ChecksumFileName(manifestPath));
        DeleteIfPresent(manifestPath);
        List<string> before = Directory.Exists(volumeFolder)
            ? Directory.EnumerateFiles(volumeFolder, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(volumeFolder, file).Replace('\\', '/')).ToList()
            : [];

        ReadSources(hashSources);
        if (_metadata is not null)
        {
            // The values that read the sources' metadata are known only now.
            ExportValidationResult values = ExportValidator.ValidateMetadataValues(_snapshot, _textExported, _metadata);
            if (values.HasErrors)
                throw new ExportValidationException(values);
        }

        _telemetry.BeginStep(ExportStep.Pdfs);
        var pdfDigests = new ProducedFileDigests(_layout.ImageFileCount, hashProduced);
        WritePdfs(
            _layout.ImageFileCount,
            ordinal => _layout.PerPage ? [_index.PageAtProductionOrdinal(ordinal)] : _index.Documents[ordinal].PageIndices,
            ordinal => ExportLayout.ToDiskPath(volumeFolder, _layout.GetImagePathByOrdinal(ordinal)),
            pdfDigests, hashProduced ? FileHashes.Sha256 : FileHashes.None);

        ProducedFileDigests? textDigests = WriteTexts(volumeFolder, hashProduced);

        _telemetry.BeginStep(ExportStep.LoadFiles);
        string[] schemaNames = _snapshot.Numberings.Select(numbering => numbering.Schema.Name).ToArray();
        List<LoadFileField> fields = _settings.LoadFile.Fields;
        // The validator checks the fields only where a DAT, CSV or manifest writes them; only then are they compiled.
        CompiledLoadFileTemplate[] templates = _settings.LoadFile is { Dat.Enabled: false, Csv.Enabled: false, Json.Enabled: false }
            ? [] : fields.Select(field => LoadFileTemplate.Compile(field.Template, schemaNames)).ToArray();
        var context = new LoadFileRecordContext(_snapshot, _layout, _textExported, _metadata);
        List<ManifestLoadFile> loadFiles = WriteLoadFiles(volumeFolder, templates, context, hashProduced);

        _telemetry.BeginStep(ExportStep.Finishing);
        var produced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < _layout.ImageFileCount; i++)
            produced.Add(ExportLayout.ToManifestPath(_layout.GetImagePathByOrdinal(i)));
        for (int d = 0; d < documents && _textExported; d++)
            produced.Add(ExportLayout.ToManifestPath(_layout.GetTextPath(d)));
        produced.UnionWith(loadFiles.Select(file => file.Path));
        produced.Add(ExportLayout.LogFileName(volumeName));
        if (_ocrFailures.Count > 0)
            produced.Add(ExportLayout.OcrFailuresFileName(volumeName));
        List<string> leftovers = before.Where(file => !produced.Contains(file) && !IsManifestFile(file, manifestFile)).Order(StringComparer.OrdinalIgnoreCase).ToList();

        var loadFilePaths = loadFiles.Select(file => Path.Combine(volumeFolder, file.Path)).ToList();
        if (json.Enabled)
        {
            _telemetry.SetActivity("Writing the manifest");
            var input = new ManifestInput
            {
                Snapshot = _snapshot,
                Layout = _layout,
                Context = context,
                TextExported = _textExported,
                StartedUtc = startedUtc,
                FinishedUtc = DateTime.UtcNow,
                Version = AppVersionInfo.FromAssembly(typeof(ExportRun).Assembly),
                VolumeFolder = volumeFolder,
                Fields = templates,
                FieldNames = fields.Select(field => field.Header).ToArray(),
                PdfDigests = pdfDigests,
                TextDigests = textDigests,
                HashProducedFiles = hashProduced,
                Sources = _snapshot.Project.Sources,
                SourceResults = _sourceResults,
                HashSources = hashSources,
                LoadFiles = loadFiles,
                LeftoverFiles = leftovers,
                Warnings = warnings.Select(w => w.Message).Concat(_telemetry.GetIssues().Select(i => i.Message)).ToArray(),
                Indented = json.Indented,
            };
            // The schema ships beside the manifest, then the manifest, and only then the checksum
            // that vouches for it.
            Produce(Path.Combine(Path.GetDirectoryName(manifestPath)!, ProductionManifest.SchemaFileName), false,
                stream => stream.Write(Encoding.UTF8.GetBytes(ProductionManifest.GetSchemaJson())));
            (_, byte[]? digest) = Produce(manifestPath, true, stream => ManifestWriter.Write(stream, input,
                done => Report(ExportStep.Finishing, done, documents, manifestFile.FileName), _cancellationToken));
            Produce(ProductionManifest.ChecksumFileName(manifestPath), false,
                stream => stream.Write(Encoding.UTF8.GetBytes(ProductionManifest.ChecksumLine(digest!, manifestFile.FileName))));
            loadFilePaths.Add(manifestPath);
        }

        string? ocrFailuresPath = null;
        if (_ocrFailures.Count > 0)
        {
            ocrFailuresPath = Path.Combine(volumeFolder, ExportLayout.OcrFailuresFileName(volumeName));
            Produce(ocrFailuresPath, false, stream => WriteText(stream, new UTF8Encoding(true), writer =>
            {
                CsvFormat.WriteRow(writer, ["PageId", "SourcePath", "SourcePageNumber", "Reason"], ",");
                foreach (OcrFailure failure in Sorted(_ocrFailures))
                    CsvFormat.WriteRow(writer, [failure.PageId, failure.SourcePath, Number(failure.SourcePageNumber), failure.Reason], ",");
            }));
        }

        return Finish(watch, volumeFolder, Path.Combine(volumeFolder, ExportLayout.LogFileName(volumeName)), warnings, new ExportResult
        {
            VolumeFolder = volumeFolder,
            LoadFiles = loadFilePaths,
            LeftoverFiles = leftovers,
            ImageFileCount = _layout.ImageFileCount,
            TextFileCount = _textExported ? documents : 0,
        });
    }

    /// <summary>Whether a file is the manifest, its checksum or its schema.</summary>
    private static bool IsManifestFile(string file, RelativePath manifest)
    {
        string path = ExportLayout.ToManifestPath(manifest);
        return string.Equals(file, path, StringComparison.OrdinalIgnoreCase)
               || string.Equals(file, ProductionManifest.ChecksumFileName(path), StringComparison.OrdinalIgnoreCase)
               || string.Equals(file, ExportLayout.ToManifestPath(manifest with { FileName = ProductionManifest.SchemaFileName }), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The DAT, OPT and CSV files the profile turns on, in that order, each in the data folder.
    /// Records are counted once per document, in the first file written.
    /// </summary>
    private List<ManifestLoadFile> WriteLoadFiles(string volumeFolder, CompiledLoadFileTemplate[] templates,
        LoadFileRecordContext context, bool hashProduced)
    {
        LoadFileProfile profile = _settings.LoadFile;
        DatOptions dat = profile.Dat;
        OptOptions opt = profile.Opt;
        CsvOptions csv = profile.Csv;
        string volumeName = _settings.VolumeName;
        int documents = _index.Documents.Count;
        string[] headers = profile.Fields.Select(field => field.Header).ToArray();
        var written = new List<ManifestLoadFile>();

        string[] Values(int document)
        {
            context.MoveTo(document);
            return templates.Select(template => template.Evaluate(context)).ToArray();
        }

        void Write(string kind, string template, string encodingName, bool byteOrderMark,
                   ManifestDelimitedLayout? layout, Action<TextWriter, int> writeDocument, string[]? header)
        {
            var file = new RelativePath(_settings.DataFolderName, null, ExportLayout.ResolveFileName(template, volumeName));
            bool counting = written.Count == 0;
            (long length, byte[]? sha256) = Produce(ExportLayout.ToDiskPath(volumeFolder, file), hashProduced, stream =>
                WriteText(stream, ExportEncodings.Get(encodingName, byteOrderMark), writer =>
                {
                    if (header is not null)
                        writeDocument(writer, -1);
                    for (int d = 0; d < documents; d++)
                    {
                        _cancellationToken.ThrowIfCancellationRequested();
                        writeDocument(writer, d);
                        if (counting)
                        {
                            _telemetry.LoadFileRecord();
                            Report(ExportStep.LoadFiles, d + 1, documents, file.FileName);
                        }
                    }
                }));
            written.Add(new ManifestLoadFile(kind, ExportLayout.ToManifestPath(file),
                ExportEncodings.CanonicalName(encodingName)!, byteOrderMark, layout, length, sha256));
        }

        if (dat.Enabled)
        {
            Write("dat", dat.FileNameTemplate, dat.Encoding, dat.WriteByteOrderMark,
                new ManifestDelimitedLayout(dat.IncludeHeader, dat.FieldDelimiter, dat.TextQualifier, dat.NewlineReplacement),
                (writer, d) => DatFormat.WriteRow(writer, d < 0 ? headers : Values(d), dat),
                dat.IncludeHeader ? headers : null);
        }
        if (opt.Enabled)
        {
            Write("opt", opt.FileNameTemplate, opt.Encoding, false, null,
                (writer, d) => OptFormat.WriteDocument(writer, _index.Documents[d], _snapshot.Primary, _layout, volumeName, opt.MultiPageStyle),
                null);
        }
        if (csv.Enabled)
        {
            Write("csv", csv.FileNameTemplate, csv.Encoding, csv.WriteByteOrderMark,
                new ManifestDelimitedLayout(csv.IncludeHeader, csv.Delimiter, "\"", null),
                (writer, d) => CsvFormat.WriteRow(writer, d < 0 ? headers : Values(d), csv.Delimiter),
                csv.IncludeHeader ? headers : null);
        }
        return written;
    }

    // --- a Split & Name project ------------------------------------------------------------------

    private ExportResult ExecuteSplitName(Stopwatch watch)
    {
        SplitNameSettings split = _settings.SplitName ?? new SplitNameSettings();
        string output = _settings.OutputFolder.Trim();
        IReadOnlyList<DocumentName> names = _layout.Names!;
        int documents = _index.Documents.Count;
        bool writesPdfs = split.WriteDocumentPdfs || split.WritePortfolio;

        _telemetry.Begin(documents, _index.IncludedPageCount, writesPdfs ? documents : 0,
            ExportTelemetry.SplitNameSteps(_metadataReader is not null, writesPdfs, _textExported,
                split.WriteCombinedPdf, split.WritePortfolio));
        IReadOnlyList<ValidationIssue> warnings = Check();
        if (_metadataReader is not null)
            ReadSources(hashSources: false);

        SplitNameOutputBasis basis = SplitNameOutputBasis.Of(_snapshot.Project);
        string OutputPath(SplitNameOutput which) => Path.Combine(output,
            SplitNameOutputNames.Resolve(SplitNameOutputNames.SettingOf(split, which), which, basis, out _) + ".pdf");
        string[] portfolioNames = split.WritePortfolio ? SplitNameOutputs.PortfolioNames(names, out _) : [];
        string partsFolder = Path.Combine(output, PortfolioPartsFolder);
        string PdfPath(int d) => split.WriteDocumentPdfs
            ? ExportLayout.ToDiskPath(output, _layout.GetDocumentImagePath(d))
            : Path.Combine(partsFolder, portfolioNames[d] + ".pdf");

        string? combinedPath = null, portfolioPath = null;
        try
        {
            if (writesPdfs)
            {
                _telemetry.BeginStep(ExportStep.Pdfs);
                WritePdfs(documents, d => _index.Documents[d].PageIndices, PdfPath,
                    new ProducedFileDigests(documents, false), FileHashes.None);
            }
            WriteTexts(output, false);

            if (split.WriteCombinedPdf)
            {
                _telemetry.BeginStep(ExportStep.Combine);
                _telemetry.SetActivity("Writing the combined PDF");
                combinedPath = OutputPath(SplitNameOutput.Combined);
                int[] all = Enumerable.Range(0, _index.IncludedPageCount).Select(_index.PageAtProductionOrdinal).ToArray();
                string path = combinedPath;
                Guard(path, () => _pdfWriter.WriteCombined(path, PagesOf(all), MetadataFor(all[0]), _cancellationToken));
            }

            if (split.WritePortfolio)
            {
                _telemetry.BeginStep(ExportStep.Portfolio);
                _telemetry.PortfolioPlanned(documents);
                portfolioPath = OutputPath(SplitNameOutput.Portfolio);
                var files = Enumerable.Range(0, documents).Select(d => new PdfPortfolioFile(portfolioNames[d] + ".pdf", PdfPath(d),
                    names[d].Folder.Length == 0 ? names[d].Name : names[d].Folder + "\\" + names[d].Name)).ToArray();
                var plan = new PdfPortfolioPlan(files, Path.GetFileNameWithoutExtension(portfolioPath))
                {
                    FileEmbedded = embedded =>
                    {
                        _telemetry.PortfolioFileEmbedded();
                        Report(ExportStep.Portfolio, embedded, documents, files[Math.Clamp(embedded - 1, 0, documents - 1)].Name);
                    },
                };
                string path = portfolioPath;
                Guard(path, () => _pdfWriter.WritePortfolio(path, plan, _cancellationToken));
            }
        }
        finally
        {
            if (!split.WriteDocumentPdfs && Directory.Exists(partsFolder))
            {
                try { Directory.Delete(partsFolder, recursive: true); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
        }

        _telemetry.BeginStep(ExportStep.Finishing);
        return Finish(watch, output, Path.Combine(output, SplitNameOutputs.LogFileName(_snapshot.Project.Name)), warnings, new ExportResult
        {
            VolumeFolder = output,
            CombinedPdfPath = combinedPath,
            PortfolioPath = portfolioPath,
            ImageFileCount = split.WriteDocumentPdfs ? documents : 0,
            TextFileCount = _textExported ? documents : 0,
        });
    }

    // --- the steps both share ----------------------------------------------------------------------

    /// <summary>The Check step: the validator's errors stop the run; its warnings go into the result.</summary>
    private IReadOnlyList<ValidationIssue> Check()
    {
        _telemetry.BeginStep(ExportStep.Check);
        Report(ExportStep.Check, 0, 1, _snapshot.Project.Name);
        ExportValidationResult result = ExportValidator.Validate(_snapshot, _textExtractor is not null, _ocr, _metadataReader is not null);
        if (result.HasErrors)
            throw new ExportValidationException(result);
        _cancellationToken.ThrowIfCancellationRequested();
        return result.Warnings.ToArray();
    }

    /// <summary>
    /// The Sources step: every source's size and time, its SHA-256 when <paramref name="hashSources"/>,
    /// and the metadata of the sources that have produced pages when a reader is present.
    /// </summary>
    private void ReadSources(bool hashSources)
    {
        _telemetry.BeginStep(ExportStep.Sources);
        List<SourceFile> sources = _snapshot.Project.Sources;
        var included = new HashSet<int>();
        for (int ordinal = 0; ordinal < _index.IncludedPageCount; ordinal++)
            included.Add(_pages[_index.PageAtProductionOrdinal(ordinal)].SourceId);
        _telemetry.SourcesPlanned(sources.Count);
        if (hashSources)
        {
            long bytesTotal = sources.Sum(source => File.Exists(source.Path) ? new FileInfo(source.Path).Length : 0);
            _telemetry.AttachSourceHashing(() => new ExportSourceHashing(
                Volatile.Read(ref _hashedSources), sources.Count, Interlocked.Read(ref _hashedBytes), bytesTotal));
        }

        var results = new SourceHashResult[sources.Count];
        var metadata = new SourceMetadata?[sources.Count];
        int done = 0;
        WorkFailure<int>? failure = OrderedWork.Run(Enumerable.Range(0, sources.Count), _metadataReader?.MaxParallelism ?? 1, i =>
        {
            SourceFile source = sources[i];
            results[i] = HashSource(source, hashSources, included.Contains(source.Id));
            bool failed = results[i].Failure is not null;
            if (_metadataReader is not null && included.Contains(source.Id))
            {
                metadata[i] = _metadataReader.Read(source.Id, source.Path, _cancellationToken);
                if (metadata[i]!.ReadFailure is { } problem)
                {
                    failed = true;
                    _telemetry.Issue(ExportIssueKind.MetadataUnreadable,
                        "The metadata of " + source.FileName + " couldn't be read: " + problem, sourcePath: source.Path);
                }
            }
            _telemetry.SourceRead(failed);
            Report(ExportStep.Sources, Interlocked.Increment(ref done), sources.Count, source.FileName);
        }, _cancellationToken);
        ThrowIfFailed(failure, i => sources[i].Path);

        _sourceResults = results;
        if (_metadataReader is not null)
        {
            var read = new Dictionary<int, SourceMetadata>();
            for (int i = 0; i < sources.Count; i++)
                if (metadata[i] is { ReadFailure: null } value)
                    read.TryAdd(sources[i].Id, value);
            _metadata = read;
        }
    }

    /// <summary>One source's size, time and, when asked, digest; a missing or unreadable file is
    /// recorded, and noted as an issue when it has produced pages, rather than stopping the run here.</summary>
    private SourceHashResult HashSource(SourceFile source, bool hash, bool produced)
    {
        try
        {
            var info = new FileInfo(source.Path);
            if (!info.Exists)
                return Failed(SourceHashFailure.Missing, "The file isn't there.");
            byte[]? sha256 = null;
            if (hash)
            {
                (sha256, _) = FileDigest.Sha256OfFile(source.Path, _cancellationToken, read => Interlocked.Add(ref _hashedBytes, read));
                Interlocked.Increment(ref _hashedSources);
            }
            return new SourceHashResult(info.Length, info.LastWriteTimeUtc, sha256, null, null);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return Failed(SourceHashFailure.Missing, exception.Message);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Failed(SourceHashFailure.Unreadable, exception.Message);
        }

        SourceHashResult Failed(SourceHashFailure reason, string message)
        {
            if (produced)
                _telemetry.Issue(ExportIssueKind.Warning, "The source file " + source.Path + " couldn't be read: " + message,
                    sourcePath: source.Path);
            return new SourceHashResult(null, null, null, reason, message);
        }
    }

    /// <summary>
    /// Writes <paramref name="count"/> PDFs, each of the pages <paramref name="pagesOf"/> gives, to
    /// the path <paramref name="pathOf"/> gives, through the writer in <see cref="OrderedWork"/>'s order.
    /// </summary>
    private void WritePdfs(int count, Func<int, int[]> pagesOf, Func<int, string> pathOf,
        ProducedFileDigests digests, FileHashes hashes)
    {
        int done = 0;
        WorkFailure<int>? failure = OrderedWork.Run(Enumerable.Range(0, count), _pdfWriter.MaxParallelism, ordinal =>
        {
            int[] pages = pagesOf(ordinal);
            string path = pathOf(ordinal);
            WrittenFile written = _pdfWriter.WriteDocument(path, PagesOf(pages), MetadataFor(pages[0]), hashes,
                _settings.StampCheck, _cancellationToken);
            long length = written.Length;
            byte[]? sha256 = written.Sha256;
            // A writer that measures nothing leaves the file to be measured here.
            if (length < 0)
                length = new FileInfo(path).Length;
            if (digests.Hashing && sha256 is null)
                (sha256, length) = FileDigest.Sha256OfFile(path, _cancellationToken);
            digests.Set(ordinal, length, sha256);
            CopyFileDates(path, pages[0]);
            lock (_gate)
            {
                foreach (int j in written.StampsNotFitting ?? [])
                    _stampsNotFitting.Add(pages[j]);
                if (written.StampedPages is { } stamped)
                    _stampedPages = (_stampedPages ?? 0) + stamped;
                if (written.CheckedPages is { } checkedPages)
                    _checkedPages = (_checkedPages ?? 0) + checkedPages;
            }
            DocumentUnit document = _index.Documents[_index.DocumentOfPage(pages[^1])];
            _telemetry.PdfFileWritten(pages.Length, pages[^1] == document.LastPage);
            Report(ExportStep.Pdfs, Interlocked.Increment(ref done), count, Path.GetFileName(path));
        }, _cancellationToken);
        ThrowIfFailed(failure, pathOf);
    }

    /// <summary>
    /// The Text step: one text file per document under <paramref name="root"/>, its pages
    /// separated by form feeds. Returns their digests, or null when no text is written.
    /// </summary>
    private ProducedFileDigests? WriteTexts(string root, bool hash)
    {
        OcrSettings ocr = _settings.Ocr;
        bool mayOcr = _textExported && _ocr is not null && ocr.Source != TextSource.TextLayerOnly;
        // A production always lists the Text step; a Split & Name run lists it only when it writes text.
        if (!_textExported && IsSplitName)
            return null;
        _telemetry.BeginStep(ExportStep.Text, mayOcr);
        if (!_textExported)
            return null;

        int documents = _index.Documents.Count;
        var digests = new ProducedFileDigests(documents, hash);
        int parallelism = Math.Min(_textExtractor?.MaxParallelism ?? int.MaxValue, mayOcr ? _ocr!.MaxParallelism : int.MaxValue);
        int done = 0;
        string PathOf(int d) => ExportLayout.ToDiskPath(root, _layout.GetTextPath(d));
        WorkFailure<int>? failure = OrderedWork.Run(Enumerable.Range(0, documents), parallelism, d =>
        {
            string text = string.Join("\f", _index.Documents[d].PageIndices.Select(PageText));
            (long length, byte[]? sha256) = Produce(PathOf(d), hash,
                stream => WriteText(stream, new UTF8Encoding(false), writer => writer.Write(text)));
            digests.Set(d, length, sha256);
            _telemetry.TextFileWritten();
            Report(ExportStep.Text, Interlocked.Increment(ref done), documents, Path.GetFileName(PathOf(d)));
        }, _cancellationToken);
        ThrowIfFailed(failure, PathOf);
        return digests;
    }

    /// <summary>
    /// One page's text, per the text source: the text layer, OCR of every page, or OCR where the
    /// layer is thinner than the threshold. A failed OCR keeps whatever layer there was.
    /// </summary>
    private string PageText(int pageIndex)
    {
        OcrSettings settings = _settings.Ocr;
        PageRecord page = _pages[pageIndex];
        SourceFile source = _sources[page.SourceId];
        string? layer = settings.Source != TextSource.OcrAll && _textExtractor is not null
            ? _textExtractor.ExtractPageText(source.Id, source.Path, page.SourcePageIndex)
            : null;
        bool recognize = _ocr is not null && (settings.Source == TextSource.OcrAll ||
            settings.Source == TextSource.TextLayerWithOcrFallback && settings.NeedsOcr(OcrSettings.CountTextLayerChars(layer)));
        if (!recognize)
        {
            _telemetry.TextLayerPage();
            return layer ?? "";
        }

        _telemetry.OcrNeeded(1);
        OcrPageResult result = _ocr!.Recognize(new OcrPageRequest(source.Id, source.Path, page.SourcePageIndex, page.QuarterTurns),
            settings, _cancellationToken);
        bool blank = !result.Failed && string.IsNullOrWhiteSpace(result.Text);
        bool low = !result.Failed && !blank && result.MeanConfidence < settings.LowConfidenceThreshold;
        _telemetry.OcrPage(result.FromCache, result.Failed, blank, low);
        if (result.Failed)
        {
            string pageId = _snapshot.Primary.GetPageId(pageIndex);
            lock (_gate)
                _ocrFailures.Add(new OcrFailure(pageIndex, pageId, source.Path, page.SourcePageIndex + 1, result.Failure!));
            _telemetry.Issue(ExportIssueKind.OcrFailed, "OCR failed on " + pageId + ": " + result.Failure, pageIndex, source.Path);
            return layer ?? "";
        }
        if (low)
        {
            lock (_gate)
                _lowConfidence.Add(pageIndex);
        }
        return result.Text;
    }

    /// <summary>The pages as the writer takes them, each with its stamps.</summary>
    private ProductionPage[] PagesOf(int[] pageIndices)
    {
        var pages = new ProductionPage[pageIndices.Length];
        for (int i = 0; i < pages.Length; i++)
        {
            PageRecord page = _pages[pageIndices[i]];
            pages[i] = new ProductionPage(page.SourceId, _sources[page.SourceId].Path, page.SourcePageIndex,
                page.QuarterTurns, _stamps.ForPage(pageIndices[i]));
        }
        return pages;
    }

    /// <summary>
    /// The metadata a produced PDF carries: none when scrubbed or unread, else the source's Info
    /// (and XMP when kept) of the PDF's first page, without conformance claims.
    /// </summary>
    private PdfMetadataPlan MetadataFor(int firstPage)
    {
        MetadataSettings settings = _settings.Metadata;
        if (!settings.RetainSourceMetadata || _metadata is null ||
            !_metadata.TryGetValue(_pages[firstPage].SourceId, out SourceMetadata? metadata))
            return new PdfMetadataPlan(Scrub: true, Info: null, Xmp: null);
        var info = (IReadOnlyDictionary<string, string?>)ConformanceClaims.RemoveFromInfo(metadata.Info!);
        byte[]? xmp = settings.IncludeXmp && metadata.Xmp is { } packet ? ConformanceClaims.RemoveFromXmp(packet).Xmp : null;
        return new PdfMetadataPlan(Scrub: true, info, xmp);
    }

    /// <summary>Gives a produced PDF the dates of its first page's source, when that is asked for.</summary>
    private void CopyFileDates(string path, int firstPage)
    {
        if (!_settings.Metadata.CopyFileDates || _metadata is null ||
            !_metadata.TryGetValue(_pages[firstPage].SourceId, out SourceMetadata? metadata))
            return;
        try
        {
            if (metadata.FileCreatedUtc is { } created)
                File.SetCreationTimeUtc(path, created);
            if (metadata.FileModifiedUtc is { } modified)
                File.SetLastWriteTimeUtc(path, modified);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            _telemetry.Issue(ExportIssueKind.Warning, "The dates of " + Path.GetFileName(path) + " couldn't be set: " + exception.Message);
        }
    }

    /// <summary>Writes the export log, fills in what every result carries, and reports the end.</summary>
    private ExportResult Finish(Stopwatch watch, string folder, string logPath, IReadOnlyList<ValidationIssue> warnings, ExportResult result)
    {
        ExportTelemetrySnapshot counts = _telemetry.Snapshot();
        NumberingResult primary = _snapshot.Primary;
        List<int> lowConfidence = _lowConfidence.Order().ToList();
        List<int> notFitting = _stampsNotFitting.Distinct().Order().ToList();
        IReadOnlyList<ExportIssue> issues = _telemetry.GetIssues();

        _telemetry.SetActivity("Writing the export log");
        var log = new List<string>
        {
            "Export of " + _snapshot.Project.Name + (_snapshot.ProjectPath is { } projectPath ? " (" + projectPath + ")" : ""),
            "Finished: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture) +
                " after " + ExportPace.FormatDuration(watch.Elapsed) +
                (_telemetry.Pace is { } pace ? ", " + pace.DescribeForLog(watch.Elapsed) : ""),
            "Output: " + folder,
            "Documents: " + Number(_index.Documents.Count) + ", families: " + Number(_index.Families.Count) +
                ", pages: " + Number(_index.IncludedPageCount),
            "PDF files: " + Number(result.ImageFileCount) + ", text files: " + Number(result.TextFileCount) +
                ", OCR'd pages: " + Number(counts.OcrDone) + " (" + Number(counts.OcrFromCache) + " from the cache)",
        };
        if (_textExported && _ocr is not null && _settings.Ocr.Source != TextSource.TextLayerOnly)
            log.Add("OCR: " + _ocr.Describe(_settings.Ocr));
        log.AddRange(result.LoadFiles.Select(file => "Load file: " + file));
        log.AddRange(new[] { result.CombinedPdfPath, result.PortfolioPath }.OfType<string>().Select(file => "Written: " + file));
        log.AddRange(result.LeftoverFiles.Select(file => "Left in place: " + file));
        log.AddRange(warnings.Select(warning => "Warning: " + warning.Message));
        log.AddRange(issues.Select(issue => "Issue: " + issue.Message));
        log.AddRange(lowConfidence.Select(page => "Low OCR confidence: " + primary.GetPageId(page)));
        log.AddRange(notFitting.Select(page => "Stamp doesn't fit: " + primary.GetPageId(page)));
        Produce(logPath, false, stream => WriteText(stream, new UTF8Encoding(false), writer =>
        {
            foreach (string line in log)
                writer.Write(line + "\r\n");
        }));
        Report(ExportStep.Finishing, 1, 1, Path.GetFileName(logPath));

        return new ExportResult
        {
            VolumeFolder = result.VolumeFolder,
            CombinedPdfPath = result.CombinedPdfPath,
            PortfolioPath = result.PortfolioPath,
            LoadFiles = result.LoadFiles,
            LeftoverFiles = result.LeftoverFiles,
            Warnings = warnings,
            DocumentCount = _index.Documents.Count,
            PageCount = _index.IncludedPageCount,
            FamilyCount = _index.Families.Count,
            ImageFileCount = result.ImageFileCount,
            TextFileCount = result.TextFileCount,
            OcrPageCount = counts.OcrDone,
            OcrCachedPageCount = counts.OcrFromCache,
            OcrFailures = Sorted(_ocrFailures),
            LowConfidencePages = lowConfidence.Select(primary.GetPageId).ToArray(),
            LowConfidencePageIndexes = lowConfidence,
            StampCheck = _settings.StampCheck,
            StampsNotFittingPages = notFitting.Select(primary.GetPageId).ToArray(),
            StampsNotFittingPageIndexes = notFitting,
            StampedPageCount = _stampedPages,
            StampCheckedPageCount = _checkedPages,
            LogFile = logPath,
            Elapsed = watch.Elapsed,
        };
    }

    // --- helpers -----------------------------------------------------------------------------------

    private void Report(ExportStep step, int completed, int total, string item)
        => _progress?.Report(new ExportProgress(StageOf(step), completed, total, item));

    private static ExportStage StageOf(ExportStep step) => (ExportStage)(int)step;

    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    private static List<OcrFailure> Sorted(List<OcrFailure> failures) => failures.OrderBy(failure => failure.PageIndex).ToList();

    /// <summary>Writes text through a writer that leaves the stream open and is flushed at the end.</summary>
    private static void WriteText(Stream stream, Encoding encoding, Action<TextWriter> write)
    {
        using var writer = new StreamWriter(stream, encoding, 64 * 1024, leaveOpen: true);
        write(writer);
    }

    /// <summary>
    /// Writes one file under a temporary name beside it and moves it into place once complete,
    /// returning its length and, when asked, its SHA-256 as written.
    /// </summary>
    private static (long Length, byte[]? Sha256) Produce(string path, bool sha256, Action<Stream> write)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            long length = 0;
            byte[]? digest = null;
            AtomicFile.WriteUnique(path, file =>
            {
                using var stream = new HashingWriteStream(file, sha256, leaveOpen: true);
                write(stream);
                stream.Flush();
                length = stream.BytesWritten;
                digest = stream.GetSha256();
            }, flushToDisk: false, overwrite: true);
            return (length, digest);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or EncoderFallbackException)
        {
            throw new ExportFailedException(path, exception);
        }
    }

    /// <summary>Runs one write of the named file, reporting a failure as the export stopping there.</summary>
    private static void Guard(string path, Action write)
    {
        try
        {
            write();
        }
        catch (Exception exception) when (exception is not (OperationCanceledException or ExportFailedException))
        {
            throw new ExportFailedException(path, exception);
        }
    }

    /// <summary>Turns the first failed item of an <see cref="OrderedWork"/> run into the export's failure.</summary>
    private static void ThrowIfFailed(WorkFailure<int>? failure, Func<int, string> fileOf)
    {
        if (failure is not { } failed)
            return;
        if (failed.Error is ExportFailedException or ExportValidationException)
            ExceptionDispatchInfo.Throw(failed.Error);
        throw new ExportFailedException(fileOf(failed.Item), failed.Error);
    }

    private static void DeleteIfPresent(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Left behind: a temporary file no one reads, or an old file the leftovers list names.
        }
    }
}
