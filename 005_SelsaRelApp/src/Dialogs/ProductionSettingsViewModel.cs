/*
 * Edits copies of the project's numbering schemas and export settings inside a dialog, and writes
 * them back only when they differ from what is saved. The constructor clones each schema and the
 * export settings and wraps them in child view models. Those child view models call back into
 * OnSchemaChanged, OnEndorsementChanged or OnLoadFileChanged, which rebuild three previews:
 * numbering rows and warnings for the selected schema, the stamp positions, and the file layout of
 * the delivery folder. When the project has no included pages, the previews number a built-in
 * sample of two sources instead of the project. The owner checks GetBlockingProblems and
 * GetWarnings and then calls Apply, which compares JSON fingerprints of the saved and edited
 * settings before replacing the project's schemas, primary id and export settings.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.App.Services;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Unitization;

namespace SelsaRel.App.Dialogs;

/// <summary>Backs the production settings window: numbering schemas, endorsements, stamps, the load file and
/// the export options.</summary>
public sealed class ProductionSettingsViewModel : ObservableObject
{
    /// <summary>
    /// First entry of TokenSchemaChoices; while it is selected, TokenText emits the token without a
    /// schema qualifier, and it is the fallback whenever the chosen name disappears.
    /// </summary>
    private const string PrimarySchemaChoice = "(primary schema)";
    /// <summary>
    /// Upper bound on how many document ids SampleNames returns for the "Sample names" preview row.
    /// </summary>
    private const int SampleNameCount = 3;
    /// <summary>
    /// Number of attachment ids listed in the family preview row before the rest collapse into a
    /// "+N more" tail.
    /// </summary>
    private const int FamilyAttachmentsShown = 3;

    private readonly ProjectSession _session;
    /// <summary>
    /// Index every preview numbers against: the session's own index, or one built from BuildSample
    /// when the project has no included pages.
    /// </summary>
    private readonly UnitizationIndex _previewIndex;
    /// <summary>
    /// Null when CreateNaming caught a failure; NumberingResult then gets no naming context and the
    /// previews show numbers only.
    /// </summary>
    private readonly NamingContext? _previewNaming;
    /// <summary>
    /// True when previews run on the sample; GetWarnings then skips the overflow and
    /// renamed-document warnings, and RefreshPreview skips the renamed-document warning, because
    /// those would describe the sample rather than the project.
    /// </summary>
    private readonly bool _isSamplePreview;
    /// <summary>
    /// Working clone of the project's export settings; every export property reads and writes it,
    /// and ApplyToProject assigns it to the project only when its fingerprint differs.
    /// </summary>
    private readonly ExportSettings _export;
    /// <summary>
    /// Set at the end of the constructor. OnSchemaChanged, OnEndorsementChanged and
    /// RefreshLayoutPreview return early until then, so callbacks fired while the child view models
    /// are being built don't refresh previews that read fields not yet assigned.
    /// </summary>
    private readonly bool _ready;

    /// <summary>
    /// Trimmed, non-empty, case-insensitively distinct schema names. LoadFileViewModel reads them
    /// through a lambda, so assigning a new list here is seen there without rebuilding it.
    /// </summary>
    private IReadOnlyList<string> _schemaNames;
    private SchemaViewModel? _selectedSchema;
    private EndorsementViewModel? _selectedEndorsement;
    private LoadFileViewModel? _loadFile;
    private string _selectedPreset;
    private LoadFileTokens.TokenInfo? _selectedToken;
    /// <summary>
    /// Starts on the primary-schema entry, which RebuildTokenSchemaChoices always adds first.
    /// </summary>
    private string _selectedTokenSchema = PrimarySchemaChoice;
    private string _tokenFormat = "";
    private IReadOnlyList<PreviewRow> _previewRows = [];
    private IReadOnlyList<string> _previewWarnings = [];
    private IReadOnlyList<StampSlot> _stampLayout = [];
    private IReadOnlyList<string> _stampWarnings = [];
    private string _layoutPreview = "";
    private string _layoutWarning = "";

    public ObservableCollection<SchemaViewModel> Schemas { get; } = [];
    public ObservableCollection<EndorsementViewModel> Endorsements { get; } = [];
    public ObservableCollection<string> TokenSchemaChoices { get; } = [];

    public ProductionSettingsViewModel(ProjectSession session, WorkerPoolService? workers = null)
    {
        _session = session;
        var project = session.Project;

        // Having no included pages, not having no documents, is what switches the previews to the
        // sample.
        _isSamplePreview = session.Index.IncludedPageCount == 0;
        if (_isSamplePreview)
        {
            (var samplePages, var sampleSources) = BuildSample();
            _previewIndex = UnitizationIndex.Build(samplePages);
            // The factory is passed, not its result, so a failure while reading file names and
            // titles is caught and logged inside CreateNaming.
            _previewNaming = CreateNaming(() => NamingContext.From(samplePages, sampleSources));
        }
        else
        {
            _previewIndex = session.Index;
            _previewNaming = CreateNaming(() => NamingContext.From(project));
        }

        PreviewSource = _isSamplePreview
            ? "Sample: nothing is imported yet, so this shows a parent with two attachments and a stand-alone document."
            : $"This project: {DisplayFormat.Count(_previewIndex.Documents.Count, "document", "documents")} in " +
                $"{DisplayFormat.Count(_previewIndex.Families.Count, "family", "families")}, {DisplayFormat.Count(
                    _previewIndex.IncludedPageCount, "numbered page", "numbered pages")}.";

        // Only the first schema whose id matches the primary id is flagged, so two schemas sharing
        // that id still yield one primary. Each schema is cloned, so edits never touch the project
        // before Apply.
        var primaryId = project.PrimarySchema.Id;
        var primaryAssigned = false;
        foreach (var schema in project.Schemas)
        {
            var isPrimary = !primaryAssigned && schema.Id == primaryId;
            primaryAssigned |= isPrimary;
            Schemas.Add(new SchemaViewModel(schema.Clone(), OnSchemaChanged) { IsPrimary = isPrimary });
        }

        // Missing Ocr and Metadata sections are filled on the clone, so the OCR view model and the
        // metadata properties can dereference them without null checks.
        _export = project.Export.Clone();
        _export.Ocr ??= new();
        _export.Metadata ??= new();
        // ExportText is read through a lambda so the OCR options always see its current value, not
        // the value at construction.
        Ocr = new OcrOptionsViewModel(_export.Ocr, () => _export.ExportText, workers);
        foreach (var endorsement in _export.Endorsements)
        {
            Endorsements.Add(new EndorsementViewModel(endorsement, OnEndorsementChanged));
        }

        // Names must be ready before RebuildTokenSchemaChoices fills the combo and before
        // LoadFileViewModel, which reads them through its lambda.
        _schemaNames = CurrentSchemaNames();
        RebuildTokenSchemaChoices();
        _loadFile = new LoadFileViewModel(_export.LoadFile, () => _schemaNames, OnLoadFileChanged);
        // A profile whose name matches no preset only changes what the preset combo shows; the
        // profile itself stays as saved until ApplySelectedPreset runs.
        _selectedPreset = LoadFilePresets.Names.Contains(_export.LoadFile.Name)
            ? _export.LoadFile.Name
            : LoadFilePresets.Names[0];
        _selectedToken = Tokens.FirstOrDefault();

        // The primary schema opens selected; if none is flagged, the first schema is selected, and
        // null only when the project has no schemas.
        _selectedSchema = Schemas.FirstOrDefault(s => s.IsPrimary) ?? Schemas.FirstOrDefault();
        _selectedEndorsement = Endorsements.FirstOrDefault();

        AddSchemaCommand = new RelayCommand(AddSchema);
        DuplicateSchemaCommand = new RelayCommand(DuplicateSchema, () => SelectedSchema is not null);
        // Removal needs at least two schemas, so the list never empties; ApplyToProject and
        // RemoveSchema index Schemas[0] on that basis.
        RemoveSchemaCommand = new RelayCommand(RemoveSchema, () => SelectedSchema is not null && Schemas.Count > 1);
        SetPrimaryCommand = new RelayCommand(SetPrimary, () => SelectedSchema is { IsPrimary: false });
        MoveSchemaUpCommand = new RelayCommand(() => Move(Schemas, SelectedSchema, -1),
            () => CanMove(Schemas, SelectedSchema, -1));
        MoveSchemaDownCommand = new RelayCommand(() => Move(Schemas, SelectedSchema, 1),
            () => CanMove(Schemas, SelectedSchema, 1));
        AddEndorsementCommand = new RelayCommand(AddEndorsement);
        RemoveEndorsementCommand = new RelayCommand(RemoveEndorsement, () => SelectedEndorsement is not null);
        MoveEndorsementUpCommand = new RelayCommand(() => Move(Endorsements, SelectedEndorsement, -1),
            () => CanMove(Endorsements, SelectedEndorsement, -1));
        MoveEndorsementDownCommand = new RelayCommand(() => Move(Endorsements, SelectedEndorsement, 1),
            () => CanMove(Endorsements, SelectedEndorsement, 1));
        ApplyPresetCommand = new RelayCommand(ApplyPreset, () => SelectedSchema is not null);

        // Any add, remove or move re-evaluates the command states and refreshes the previews. The
        // handlers are attached after the initial fill, so filling the collections fires neither.
        Schemas.CollectionChanged += (_, _) => { NotifySchemaCommands(); OnSchemaChanged(); };
        Endorsements.CollectionChanged += (_, _) => { NotifyEndorsementCommands(); OnEndorsementChanged(); };

        // Must come before the three refreshes, because RefreshLayoutPreview returns early while
        // _ready is false.
        _ready = true;
        RefreshPreview();
        RefreshStampLayout();
        RefreshLayoutPreview();
    }

    #region Numbering schemas

    public SchemaViewModel? SelectedSchema
    {
        get => _selectedSchema;
        set
        {
            // Re-selecting the same schema returns here without rebuilding the preview.
            if (!SetProperty(ref _selectedSchema, value))
            {
                return;
            }
            NotifySchemaCommands();
            // Preview rows and warnings describe only the selected schema, so a new selection
            // rebuilds them.
            RefreshPreview();
        }
    }

    public IRelayCommand AddSchemaCommand { get; }
    public IRelayCommand DuplicateSchemaCommand { get; }
    public IRelayCommand RemoveSchemaCommand { get; }
    public IRelayCommand SetPrimaryCommand { get; }
    public IRelayCommand MoveSchemaUpCommand { get; }
    public IRelayCommand MoveSchemaDownCommand { get; }
    public IRelayCommand ApplyPresetCommand { get; }

    /// <summary>The owner can point the tab at a schema.</summary>
    public void SelectSchema(string? schemaId)
    {
        // A null or unknown id leaves the current selection as it is.
        if (schemaId is null)
        {
            return;
        }
        var schema = Schemas.FirstOrDefault(s => s.Model.Id == schemaId);
        if (schema is not null)
        {
            SelectedSchema = schema;
        }
    }

    public string PreviewSource { get; }

    public IReadOnlyList<PreviewRow> PreviewRows
    {
        get => _previewRows;
        private set => SetProperty(ref _previewRows, value);
    }

    public IReadOnlyList<string> PreviewWarnings
    {
        get => _previewWarnings;
        private set => SetProperty(ref _previewWarnings, value);
    }

    #endregion

    #region Endorsements

    public EndorsementViewModel? SelectedEndorsement
    {
        get => _selectedEndorsement;
        set
        {
            if (!SetProperty(ref _selectedEndorsement, value))
            {
                return;
            }
            // HasSelectedEndorsement is computed from this property, so its change notice is
            // raised here by hand.
            OnPropertyChanged(nameof(HasSelectedEndorsement));
            NotifyEndorsementCommands();
        }
    }

    public bool HasSelectedEndorsement => SelectedEndorsement is not null;

    public IRelayCommand AddEndorsementCommand { get; }
    public IRelayCommand RemoveEndorsementCommand { get; }
    public IRelayCommand MoveEndorsementUpCommand { get; }
    public IRelayCommand MoveEndorsementDownCommand { get; }

    #endregion

    #region Stamp

    public IReadOnlyList<StampSlot> StampLayout
    {
        get => _stampLayout;
        private set
        {
            // HasNoStamps is derived from the layout count and is raised only when a new list was
            // actually stored.
            if (SetProperty(ref _stampLayout, value))
            {
                OnPropertyChanged(nameof(HasNoStamps));
            }
        }
    }

    public bool HasNoStamps => StampLayout.Count == 0;

    public IReadOnlyList<string> StampWarnings
    {
        get => _stampWarnings;
        private set => SetProperty(ref _stampWarnings, value);
    }

    /// <summary>
    /// This and CheckStampsOnPagesAtRisk back a radio-button pair: assigning false is ignored, and
    /// assigning true goes through SetStampCheck, which raises both so the other button clears.
    /// </summary>
    public bool CheckStampsOnEveryPage
    {
        get => _export.StampCheck == StampCheck.EveryPage;
        set
        {
            if (value)
            {
                SetStampCheck(StampCheck.EveryPage);
            }
        }
    }

    public bool CheckStampsOnPagesAtRisk
    {
        get => _export.StampCheck == StampCheck.AtRiskPages;
        set
        {
            if (value)
            {
                SetStampCheck(StampCheck.AtRiskPages);
            }
        }
    }

    private void SetStampCheck(StampCheck check)
    {
        // Returning on an unchanged value keeps the pair from raising change notices in a loop.
        if (_export.StampCheck == check)
        {
            return;
        }
        _export.StampCheck = check;
        OnPropertyChanged(nameof(CheckStampsOnEveryPage));
        OnPropertyChanged(nameof(CheckStampsOnPagesAtRisk));
    }

    #endregion

    #region Load file

    /// <summary>The current load-file profile, its tokens and its field rows as one object the view binds to.
    /// Replaced wholesale when a preset is applied, so the view re-reads it.</summary>
    public LoadFileViewModel? LoadFile
    {
        get => _loadFile;
        private set => SetProperty(ref _loadFile, value);
    }

    public IReadOnlyList<string> PresetNames => LoadFilePresets.Names;

    /// <summary>The preset chosen in the combo; <see cref="ApplySelectedPreset"/> applies it.</summary>
    public string SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            // A null from the view is dropped, so SelectedPreset always holds a preset name.
            if (value is not null)
            {
                SetProperty(ref _selectedPreset, value);
            }
        }
    }

    public IReadOnlyList<LoadFileTokens.TokenInfo> Tokens => LoadFileTokens.Offered;

    public LoadFileTokens.TokenInfo? SelectedToken
    {
        get => _selectedToken;
        set
        {
            if (!SetProperty(ref _selectedToken, value))
            {
                return;
            }
            // The format picker, the schema picker, the hint and the copied text all depend on the
            // token, so all four are re-read.
            OnPropertyChanged(nameof(CanPickTokenSchema));
            OnPropertyChanged(nameof(CanPickTokenFormat));
            OnPropertyChanged(nameof(TokenFormatHint));
            OnPropertyChanged(nameof(TokenText));
        }
    }

    public bool CanPickTokenFormat => SelectedToken?.TakesFormat == true;

    public IReadOnlyList<string> TokenFormatChoices => Choices.DateFormats;

    public string TokenFormat
    {
        get => _tokenFormat;
        set
        {
            // Null is stored as an empty string; TokenText and TokenFormatHint treat an empty or
            // blank format as "use the load file's date format".
            if (!SetProperty(ref _tokenFormat, value ?? ""))
            {
                return;
            }
            OnPropertyChanged(nameof(TokenText));
            OnPropertyChanged(nameof(TokenFormatHint));
        }
    }

    public string TokenFormatHint
    {
        get
        {
            // Tokens that take no format get no hint at all.
            if (!CanPickTokenFormat)
            {
                return "";
            }
            var format = TokenFormat.Trim();
            if (format.Length == 0)
            {
                return "Empty: the load file's date format (" + LoadFile.DateFormat + ") is used.";
            }
            // FormatExample returns null for a string it can't use as a date format, which selects
            // the invalid-format message.
            var example = LoadFileViewModel.FormatExample(format);
            return example is null ? "That isn't a valid .NET date format." : "Example: " + example;
        }
    }

    public string SelectedTokenSchema
    {
        get => _selectedTokenSchema;
        set
        {
            if (SetProperty(ref _selectedTokenSchema, value))
            {
                OnPropertyChanged(nameof(TokenText));
            }
        }
    }

    /// <summary>
    /// The schema picker is offered only for tokens that take a schema and no format; a token that
    /// takes both shows the format picker instead.
    /// </summary>
    public bool CanPickTokenSchema => SelectedToken is { TakesSchema: true, TakesFormat: false };

    /// <summary>The token to copy, with the chosen format or schema where the token takes one.</summary>
    public string TokenText
    {
        get
        {
            if (SelectedToken is null)
            {
                return "";
            }
            // For example, a date-taking token with format "yyyy-MM-dd" yields
            // "{NAME:yyyy-MM-dd}", and with a blank format it yields "{NAME}" so the load file's
            // own date format applies.
            if (CanPickTokenFormat)
            {
                var format = TokenFormat.Trim();
                return format.Length == 0 ? "{" + SelectedToken.Name + "}" : $"{{{SelectedToken.Name}:{format}}}";
            }
            // For example, BEGDOC with schema "BegAtt" yields "{BEGDOC:BegAtt}", while the
            // primary-schema entry, or a token that takes no schema, yields plain "{BEGDOC}".
            var schema = CanPickTokenSchema ? SelectedTokenSchema : "";
            return schema is { Length: > 0 } && schema != PrimarySchemaChoice
                ? $"{{{SelectedToken.Name}:{SelectedTokenSchema}}}"
                : "{" + SelectedToken.Name + "}";
        }
    }

    public void ApplySelectedPreset()
    {
        // The preset replaces the whole profile, but the JSON section is carried over from the
        // current profile.
        var json = _export.LoadFile.Json;
        _export.LoadFile = LoadFilePresets.Create(SelectedPreset);
        _export.LoadFile.Json = json;
        // A new view model is bound over the new profile; OnLoadFileChanged then refreshes the
        // layout preview and the date-format hint, which both read the profile.
        LoadFile = new LoadFileViewModel(_export.LoadFile, () => _schemaNames, OnLoadFileChanged);
        OnLoadFileChanged();
    }
    #endregion

    #region Export options

    public string OutputFolder
    {
        get => _export.OutputFolder;
        // Every output setter goes through SetOutput, which writes _export, raises the change
        // notice and refreshes the layout preview; null text is stored as an empty string.
        set => SetOutput(_export.OutputFolder, value ?? "", (m, v) => m.OutputFolder = v);
    }

    public string VolumeName
    {
        get => _export.VolumeName;
        set => SetOutput(_export.VolumeName, value ?? "", (m, v) => m.VolumeName = v);
    }

    public PdfOutputMode PdfMode
    {
        get => _export.PdfMode;
        set => SetOutput(_export.PdfMode, value, (m, v) => m.PdfMode = v);
    }

    public string ImagesFolderName
    {
        get => _export.ImagesFolderName;
        set => SetOutput(_export.ImagesFolderName, value ?? "", (m, v) => m.ImagesFolderName = v);
    }

    public string TextFolderName
    {
        get => _export.TextFolderName;
        set => SetOutput(_export.TextFolderName, value ?? "", (m, v) => m.TextFolderName = v);
    }

    public string DataFolderName
    {
        get => _export.DataFolderName;
        set => SetOutput(_export.DataFolderName, value ?? "", (m, v) => m.DataFolderName = v);
    }

    public int MaxFilesPerFolder
    {
        get => _export.MaxFilesPerFolder;
        // Values are clamped to 0 through 1,000,000. Zero means no numbered subfolder, so
        // RefreshLayoutPreview then omits the "0001" level.
        set => SetOutput(_export.MaxFilesPerFolder, Math.Clamp(value, 0, 1_000_000), (m, v) => m.MaxFilesPerFolder = v);
    }

    public bool ExportText
    {
        get => _export.ExportText;
        set
        {
            SetOutput(_export.ExportText, value, (m, v) => m.ExportText = v);
            // The OCR options are told on every assignment, even one that changed nothing.
            Ocr.OnExportTextChanged();
        }
    }

    public bool OverwriteExisting
    {
        get => _export.OverwriteExisting;
        set => SetOutput(_export.OverwriteExisting, value, (m, v) => m.OverwriteExisting = v);
    }

    public bool RetainSourceMetadata
    {
        get => _export.Metadata.RetainSourceMetadata;
        set
        {
            SetOutput(_export.Metadata.RetainSourceMetadata, value, (m, v) => m.Metadata.RetainSourceMetadata = v);
            // MetadataSummary is computed from all three metadata flags, so each of their setters
            // raises it.
            OnPropertyChanged(nameof(MetadataSummary));
        }
    }

    public bool IncludeXmp
    {
        get => _export.Metadata.IncludeXmp;
        set
        {
            SetOutput(_export.Metadata.IncludeXmp, value, (m, v) => m.Metadata.IncludeXmp = v);
            OnPropertyChanged(nameof(MetadataSummary));
        }
    }

    public bool CopyFileDates
    {
        get => _export.Metadata.CopyFileDates;
        set
        {
            SetOutput(_export.Metadata.CopyFileDates, value, (m, v) => m.Metadata.CopyFileDates = v);
            OnPropertyChanged(nameof(MetadataSummary));
        }
    }

    public string MetadataSummary
    {
        get
        {
            var metadata = _export.Metadata;
            // The text is built from three flags: whether source metadata is kept, whether XMP is
            // kept (mentioned only when metadata is kept), and whether file dates are copied.
            return (metadata.RetainSourceMetadata
                ? "Produced PDFs carry the source's title, author, subject, keywords, creator, producer, dates and " +
                    "custom fields" + (metadata.IncludeXmp ? ", and its XMP packet" : " (not XMP)") +
                    ". Split documents inherit their source's metadata; one spanning several PDFs takes its first " +
                    "page's."
                : "Produced PDFs carry no metadata: no title, author, dates or XMP (scrubbed).") +
                (metadata.CopyFileDates ? " File dates are copied from the source." : " Files are dated when they are written.");
        }
    }


    public string LayoutPreview
    {
        get => _layoutPreview;
        private set => SetProperty(ref _layoutPreview, value);
    }

    public string LayoutWarning
    {
        get => _layoutWarning;
        private set => SetProperty(ref _layoutWarning, value);
    }
    public OcrOptionsViewModel Ocr { get; }

    #endregion

    /// <summary>
    /// Problems that should stop saving: blank names, names equal after trimming and ignoring case,
    /// stamp or endorsement colours that fail validation, and anything the OCR options report. An
    /// empty list means the settings can be applied.
    /// </summary>
    public IReadOnlyList<string> GetBlockingProblems()
    {
        var problems = new List<string>();
        if (Schemas.Any(s => string.IsNullOrWhiteSpace(s.Name)))
        {
            problems.Add("Every numbering schema needs a name.");
        }
        foreach (var duplicate in DuplicateSchemaNames())
        {
            problems.Add($"More than one numbering schema is called “{duplicate}”. Load-file fields refer to schemas " +
                "by name, so names must be unique.");
        }
        foreach (var invalid in Schemas.Where(s => s.StampColorError.Length > 0))
        {
            problems.Add($"The stamp colour of “{invalid.Name}” isn't a #RRGGBB colour.");
        }
        foreach (var invalid in Endorsements.Where(e => e.ColorError.Length > 0))
        {
            problems.Add($"The colour of endorsement “{invalid.DisplayText}” isn't a #RRGGBB colour.");
        }
        problems.AddRange(Ocr.GetBlockingProblems());
        return problems;
    }

    public IReadOnlyList<string> GetWarnings()
    {
        var warnings = new List<string>();
        // Load-file issues are only warnings, so they never block Apply.
        if (LoadFile.ProblemCount > 0)
        {
            warnings.Add("Load-file fields: " + LoadFile.ProblemSummary);
        }
        if (LoadFile.DateFormatError.Length > 0)
        {
            warnings.Add("Load-file date format: " + LoadFile.DateFormatError);
        }

        foreach (var schema in Schemas)
        {
            // Every schema is numbered afresh over the preview index, not just the selected one,
            // so warnings cover schemas the preview isn't showing.
            var numbering = new NumberingResult(schema.Model, _previewIndex, _previewNaming);
            if (!_isSamplePreview && numbering.Overflows)
            {
                // A source-name-level schema reports its name padding, and any other schema
                // reports its number padding.
                warnings.Add(schema.IsSourceNameLevel
                    ? $"“{schema.Name}”: a file-name sequence number needs more than {schema.NamePadding} digits."
                    : $"“{schema.Name}”: the last number needs more than {schema.Padding} digits.");
            }
            // Shared page ids are a warning here only for the primary schema; RefreshPreview
            // mentions them for any selected schema.
            if (schema.IsPrimary && numbering.HasDuplicatePageIds)
            {
                warnings.Add($"“{schema.Name}”: pages of multi-page documents would share an id (no page suffix).");
            }
            // The pattern binds the count to renamed and passes only when it is above zero;
            // example holds one renamed document for the message.
            if (!_isSamplePreview && NumberingChecks.RenamedDocuments(numbering, out var example) is var renamed and > 0)
            {
                warnings.Add($"“{schema.Name}”: {DisplayFormat.Count(renamed, "document was", "documents were")} " +
                    $"numbered to keep names unique (e.g. {example}), e.g. PDFs with the same file name in " +
                    "different folders.");
            }
        }
        warnings.AddRange(StampWarnings);
        warnings.AddRange(Ocr.GetWarnings());
        return warnings;
    }

    /// <summary>Writes the window's options onto the project. Returns whether anything changed.</summary>
    public bool Apply()
    {
        // Project settings are applied first and the app-wide OCR settings second; the return
        // value reflects only the project comparison.
        var changed = ApplyToProject();
        Ocr.ApplyAppSettings();
        return changed;
    }

    private bool ApplyToProject()
    {
        var project = _session.Project;
        foreach (var schemaViewModel in Schemas)
        {
            // Names are trimmed on the models themselves, so the trimmed names are what get saved.
            schemaViewModel.Model.Name = schemaViewModel.Model.Name.Trim();
        }
        // Normalizing before the fingerprint makes padded input compare equal to the trimmed value
        // already saved.
        _export.OutputFolder = _export.OutputFolder.Trim();
        _export.VolumeName = _export.VolumeName.Trim();
        // Endorsement order in the list becomes their order in the saved settings, and the
        // load-file profile is rebuilt from its view model.
        _export.Endorsements = [.. Endorsements.Select(e => e.Model)];
        _export.LoadFile = LoadFile.ToProfile();
        Ocr.PrepareForApply();

        var models = Schemas.Select(s => s.Model).ToList();
        // If no schema is flagged primary, the first schema becomes primary; RemoveSchema
        // guarantees there is at least one.
        var primaryId = (Schemas.FirstOrDefault(s => s.IsPrimary) ?? Schemas[0]).Model.Id;
        // Comparing JSON of the whole schema list, primary id and export settings treats any field
        // difference, including schema order, as a change.
        var unchanged = Fingerprint(project.Schemas, project.PrimarySchema.Id, project.Export) ==
            Fingerprint(models, primaryId, _export);
        if (unchanged)
        {
            return false;
        }
        // Only after a difference is found are the project's schemas, primary id and export
        // settings replaced and the session notified.
        project.Schemas = models;
        project.PrimarySchemaId = primaryId;
        project.Export = _export;
        _session.NotifySettingsChanged();
        return true;
    }
    private void OnSchemaChanged()
    {
        if (!_ready)
        {
            return;
        }
        // Token schema choices and load-file field checks depend only on the name list, so they
        // are rebuilt just when the names actually changed.
        var names = CurrentSchemaNames();
        if (!names.SequenceEqual(_schemaNames))
        {
            _schemaNames = names;
            RebuildTokenSchemaChoices();
            // Load-file fields refer to schemas by name, so a rename can turn a valid field
            // reference into a broken one, or the reverse.
            LoadFile.ValidateFields();
        }
        // Any schema edit can change ids, stamps or the first file names, so all three previews
        // are rebuilt.
        RefreshPreview();
        RefreshStampLayout();
        RefreshLayoutPreview();
    }

    private void OnEndorsementChanged()
    {
        // Endorsements only take part in the stamp layout, so that is the only preview refreshed.
        if (_ready)
        {
            RefreshStampLayout();
        }
    }

    private void RefreshPreview()
    {
        var schema = SelectedSchema;
        // Without a selection or any included pages there is nothing to number, so both lists are
        // cleared.
        if (schema is null || _previewIndex.IncludedPageCount == 0)
        {
            PreviewRows = [];
            PreviewWarnings = [];
            return;
        }

        var numbering = new NumberingResult(schema.Model, _previewIndex, _previewNaming);
        List<PreviewRow> rows;
        try
        {
            rows = BuildPreviewRows(schema, numbering, _previewIndex);
        }
        catch (Exception exception)
        {
            // The preview is read-only, so settings it can't show yet don't block Apply.
            rows = [new PreviewRow("Preview", "Not available for these settings yet: " + exception.Message)];
        }

        var warnings = new List<string>();
        if (numbering.Overflows)
        {
            // N0 formats the last number with group separators, for example 12,345,678 against a
            // padding of 7.
            warnings.Add($"The last number ({numbering.LastNumber:N0}) needs more than {schema.Padding} digits, " +
                "so ids won't all be the same length. Increase Padding.");
        }
        if (numbering.HasDuplicatePageIds)
        {
            // The same finding gets different advice: for the primary schema it needs a page
            // suffix, while for another schema shared page ids suit document-level ids.
            warnings.Add(schema.IsPrimary
                ? "Pages of multi-page documents would share an id. Turn on the page suffix so every page, and " +
                    "every Opticon image key, is unique."
                : "Pages of multi-page documents share their document's id in this set (no page suffix). That suits " +
                    "BEGATT-style document ids; if this set becomes primary, turn the page suffix on.");
        }
        if (string.IsNullOrWhiteSpace(schema.Name))
        {
            warnings.Add("The schema needs a name.");
        }
        else if (DuplicateSchemaNames().Contains(schema.Name.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            warnings.Add($"Another schema is also called “{schema.Name.Trim()}”. Names must be unique.");
        }
        // The braces and colon are the load-file token syntax, so a name containing them can't be
        // referred to cleanly.
        if (schema.Name.IndexOfAny(['{', '}', ':']) >= 0)
        {
            warnings.Add("Avoid { } and : in schema names; load-file fields refer to schemas as {BEGDOC:Name}.");
        }
        if (!_isSamplePreview && NumberingChecks.RenamedDocuments(numbering, out var example) is var renamed and > 0)
        {
            warnings.Add($"{DisplayFormat.Count(renamed, "document was", "documents were")} numbered to keep " +
                $"names unique (e.g. {example}): PDFs with the same file name in different folders, or the same " +
                "title twice, would get the same names. Titles, or a template with {TITLE}, tell them apart.");
        }
        // Only a custom name template at source-name level is checked; without {FILE} or {TITLE}
        // the names can't come from the PDF.
        if (schema.IsSourceNameLevel && schema.IsCustomStyle && !schema.NameTemplate.Contains("{FILE}", StringComparison.OrdinalIgnoreCase)
            && !schema.NameTemplate.Contains("{TITLE}", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add("The template has neither {FILE} nor {TITLE}, so documents aren't named after their PDF.");
        }

        PreviewRows = rows;
        PreviewWarnings = warnings;
    }

    /// <summary>
    /// The caller ensures at least one included page; anything these NumberingResult calls throw
    /// reaches RefreshPreview's catch, which shows a single message row.
    /// </summary>
    private static List<PreviewRow> BuildPreviewRows(
        SchemaViewModel schema, NumberingResult numbering, UnitizationIndex index)
    {
        // Production ordinals run from 0 to IncludedPageCount - 1, so these are the first and last
        // numbered pages.
        var firstPage = index.PageAtProductionOrdinal(0);
        var lastPage = index.PageAtProductionOrdinal(index.IncludedPageCount - 1);
        var rows = new List<PreviewRow>
        {
            new("First page id", numbering.GetPageId(firstPage)),
            new("Last page id", numbering.GetPageId(lastPage)),
            new("First document: BEGDOC – ENDDOC",
                numbering.GetBegDoc(0) + " – " + numbering.GetEndDoc(0)),
        };

        // A BegDoc-level schema has no separate DOCID, so that row is left out.
        if (schema.Level != NumberingLevel.Document)
        {
            rows.Add(new PreviewRow("First document: DOCID", numbering.GetDocId(0)));
        }
        if (schema.IsSourceNameLevel)
        {
            rows.Add(new PreviewRow("Sample names", string.Join(Environment.NewLine, SampleNames(numbering, index))));
        }

        // The family rows need both a family with more than one document and an attachment;
        // otherwise one explanatory row ends the list.
        var family = index.Families.FirstOrDefault(f => f.DocumentCount > 1);
        var attachment = index.Documents.FirstOrDefault(d => d.IsAttachment);
        if (family is null || attachment is null)
        {
            rows.Add(new PreviewRow("First family", "no attachments in this project yet"));
            return rows;
        }

        var attachmentIds = numbering.GetAttachmentDocIds(family.FirstDocument);
        // For example, five attachment ids show the first three followed by " +2 more".
        var shown = string.Join(", ", attachmentIds.Take(FamilyAttachmentsShown)) +
            (attachmentIds.Count > FamilyAttachmentsShown
                ? $" +{attachmentIds.Count - FamilyAttachmentsShown:N0} more"
                : "");
        rows.Add(new PreviewRow("First family: parent → attachments",
            numbering.GetDocId(family.FirstDocument) + " → " + shown));
        // These rows use the first attachment in the whole index, which need not belong to the
        // family shown above.
        rows.Add(new PreviewRow("First attachment: PARENTID", numbering.GetParentDocId(attachment.Index)));
        rows.Add(new PreviewRow("First attachment: BEGATTACH – ENDATTACH",
            numbering.GetBegAttach(attachment.Index) + " – " + numbering.GetEndAttach(attachment.Index)));
        return rows;
    }

    private static IEnumerable<string> SampleNames(NumberingResult numbering, UnitizationIndex index)
    {
        // Document 0 is always sampled, then the first attachment, then the first document from a
        // different source than document 0.
        var documents = new List<int> { 0 };
        var attachment = index.Documents.FirstOrDefault(d => d.IsAttachment);
        if (attachment is not null)
        {
            documents.Add(attachment.Index);
        }
        if (numbering.Naming is { } naming)
        {
            var firstSource = naming.SourceIdOfPage(index.Documents[0].FirstPage);
            // Sources are compared through the naming context, so this pick is skipped when
            // CreateNaming failed.
            var other = index.Documents.FirstOrDefault(d => naming.SourceIdOfPage(d.FirstPage) != firstSource);
            if (other is not null)
            {
                documents.Add(other.Index);
            }
        }
        // Following document indexes fill in until three distinct ids are collected or the
        // documents run out; the list may hold duplicates, hence Distinct in the condition.
        for (var i = 1; i < index.Documents.Count && documents.Distinct().Count() < SampleNameCount; i++)
        {
            documents.Add(i);
        }
        // Sorting by index lists the sample names in production order, whatever order they were
        // picked in.
        return documents.Distinct().Take(SampleNameCount).Order().Select(numbering.GetDocId);
    }
    private void RefreshStampLayout()
    {
        // Enabled numbering stamps are listed first, then enabled endorsements, each with the
        // position it occupies.
        var slots = new List<(string Occupant, StampPosition Position)>();
        foreach (var schema in Schemas.Where(s => s.StampEnabled))
        {
            slots.Add((schema.Name + " (numbering)", schema.StampPosition));
        }
        foreach (var endorsement in Endorsements.Where(e => e.Enabled))
        {
            slots.Add(("“" + endorsement.DisplayText + "”", endorsement.Position));
        }

        StampLayout = [.. slots.Select(s => new StampSlot(s.Occupant, Choices.Label(s.Position)))];
        // Occupants are grouped by position and each group of two or more yields one overlap
        // warning naming all of them, such as a schema and an endorsement set to the same
        // position.
        StampWarnings = [.. slots.GroupBy(s => s.Position)
            .Where(g => g.Count() > 1)
            .Select(g => string.Join(" and ", g.Select(s => s.Occupant)) + " share the " +
                Choices.Label(g.Key).ToLowerInvariant() + " position and will overlap.")];
    }

    /// <summary>Shows the file names of a production with the window's current options. Folder and
    /// volume names are text, so a mistake there shows here rather than at Produce.</summary>
    private void RefreshLayoutPreview()
    {
        if (!_ready)
        {
            return;
        }
        // Blank volume or output folder values show in angle brackets, so the layout can still be
        // drawn before they are filled in.
        var volume = string.IsNullOrWhiteSpace(VolumeName) ? "<volume>" : VolumeName.Trim();
        var deliveryFolder = Path.Combine(
            string.IsNullOrWhiteSpace(OutputFolder) ? "<output folder>" : OutputFolder.Trim(), volume);
        // With a positive MaxFilesPerFolder the files go into numbered subfolders, and the first
        // one is shown; zero puts them directly into each folder.
        var subfolder = MaxFilesPerFolder > 0 ? "0001" : "";
        var schema = Schemas.FirstOrDefault(s => s.IsPrimary) ?? Schemas.FirstOrDefault();
        // These ids are shown when there is no schema, no document, or TryGet yields null for the
        // primary schema's numbering.
        var firstBegDoc = "ABC0000001";
        var firstPageId = "ABC0000001";
        if (schema is not null && _previewIndex.Documents.Count > 0)
        {
            var numbering = new NumberingResult(schema.Model, _previewIndex, _previewNaming);
            firstBegDoc = NumberingChecks.TryGet(() => numbering.GetBegDoc(0)) ?? firstBegDoc;
            firstPageId = NumberingChecks.TryGet(
                () => numbering.GetPageId(_previewIndex.PageAtProductionOrdinal(0))) ?? firstPageId;
        }

        var builder = new StringBuilder();
        builder.AppendLine(deliveryFolder + Path.DirectorySeparatorChar);
        // In one-PDF-per-document mode the PDF is named after the first page id, otherwise after
        // the first BEGDOC; text files always take the first BEGDOC.
        var pdfName = (PdfMode == PdfOutputMode.PerDocument ? firstPageId : firstBegDoc) + ".pdf";
        builder.AppendLine("  " + Path.Combine(ImagesFolderName, subfolder, pdfName));
        if (ExportText)
        {
            builder.AppendLine("  " + Path.Combine(TextFolderName, subfolder, firstBegDoc + ".txt"));
        }

        // Each enabled load-file format adds its file to the data folder, with {VOLUME} filled in.
        var profile = LoadFile.Profile;
        if (profile.Dat.Enabled)
        {
            builder.AppendLine("  " + Path.Combine(DataFolderName, ExpandVolume(profile.Dat.FileNameTemplate, volume)));
        }
        if (profile.Opt.Enabled)
        {
            builder.AppendLine("  " + Path.Combine(DataFolderName, ExpandVolume(profile.Opt.FileNameTemplate, volume)));
        }
        if (profile.Csv.Enabled)
        {
            builder.AppendLine("  " + Path.Combine(DataFolderName, ExpandVolume(profile.Csv.FileNameTemplate, volume)));
        }
        if (profile.Json.Enabled)
        {
            var manifestName = ExpandVolume(profile.Json.FileNameTemplate, volume);
            builder.AppendLine("  " + Path.Combine(DataFolderName, manifestName));
            // The JSON manifest is followed by its checksum file, named by ProductionManifest from
            // the manifest name.
            builder.AppendLine("  " + Path.Combine(DataFolderName, ProductionManifest.ChecksumFileName(manifestName)));
        }
        LayoutPreview = builder.ToString().TrimEnd();

        // The output folder is checked only for being blank, since it is a path; the volume and
        // subfolder names are single path segments and are checked against the invalid file-name
        // characters.
        var invalid = Path.GetInvalidFileNameChars();
        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            LayoutWarning = "Choose an output folder before exporting.";
        }
        else if (new[] { VolumeName, ImagesFolderName, TextFolderName, DataFolderName }
            .Any(name => string.IsNullOrWhiteSpace(name) || name.IndexOfAny(invalid) >= 0))
        {
            LayoutWarning = "Volume and folder names can't be empty or contain \\ / : * ? \" < > |.";
        }
        else
        {
            LayoutWarning = "";
        }
    }

    /// <summary>Fills in {VOLUME} in a load-file name template.</summary>
    private static string ExpandVolume(string template, string volume)
    {
        // The replacement ignores case, so "{volume}.dat" with volume "VOL001" becomes
        // "VOL001.dat".
        return template.Replace("{VOLUME}", volume, StringComparison.OrdinalIgnoreCase);
    }
    #region Commands

    private void AddSchema()
    {
        var model = NumberingSchema.CreateDefault();
        // The default name gets a number when it is taken, for example "Schema 2" once "Schema"
        // exists.
        model.Name = UniqueSchemaName("Schema");
        var viewModel = new SchemaViewModel(model, OnSchemaChanged);
        Schemas.Add(viewModel);
        SelectedSchema = viewModel;
    }

    private void DuplicateSchema()
    {
        if (SelectedSchema is null)
        {
            return;
        }
        var model = SelectedSchema.Model.Clone();
        // The copy gets a fresh id so it stays distinct from its source for SelectSchema and the
        // primary id.
        model.Id = Guid.NewGuid().ToString("N");
        // For example, duplicating "Main" gives "Main copy", and a second duplicate gives "Main
        // copy 2".
        model.Name = UniqueSchemaName(SelectedSchema.Name.Trim() + " copy");
        var viewModel = new SchemaViewModel(model, OnSchemaChanged);
        // The copy is inserted directly after the source, and selecting it refreshes the preview
        // through SelectedSchema.
        Schemas.Insert(Schemas.IndexOf(SelectedSchema) + 1, viewModel);
        SelectedSchema = viewModel;
    }

    private void RemoveSchema()
    {
        // The last remaining schema can't be removed, so Schemas never becomes empty.
        if (SelectedSchema is null || Schemas.Count <= 1)
        {
            return;
        }
        var index = Schemas.IndexOf(SelectedSchema);
        var wasPrimary = SelectedSchema.IsPrimary;
        Schemas.RemoveAt(index);
        // Removing the primary schema passes primary to whatever is now first, so there is always
        // one primary.
        if (wasPrimary)
        {
            Schemas[0].IsPrimary = true;
        }
        // Selection stays at the same position, or moves to the new last item when the removed
        // schema was last.
        SelectedSchema = Schemas[Math.Min(index, Schemas.Count - 1)];
    }

    private void SetPrimary()
    {
        if (SelectedSchema is null)
        {
            return;
        }
        foreach (var schema in Schemas)
        {
            // Exactly one schema ends up primary. The commands are re-evaluated afterwards because
            // SetPrimary's availability depends on IsPrimary.
            schema.IsPrimary = ReferenceEquals(schema, SelectedSchema);
        }
        NotifySchemaCommands();
    }

    private void AddEndorsement()
    {
        var viewModel = new EndorsementViewModel(new Endorsement(), OnEndorsementChanged);
        Endorsements.Add(viewModel);
        SelectedEndorsement = viewModel;
    }

    private void RemoveEndorsement()
    {
        if (SelectedEndorsement is null)
        {
            return;
        }
        var index = Endorsements.IndexOf(SelectedEndorsement);
        Endorsements.RemoveAt(index);
        // Selection stays at the same position, or moves to the new last item, and is null once
        // the list is empty.
        SelectedEndorsement = Endorsements.Count == 0 ? null : Endorsements[Math.Min(index, Endorsements.Count - 1)];
    }

    /// <summary>
    /// The target index must fall within 0 to Count - 1, so the first item can't move up and the
    /// last item can't move down.
    /// </summary>
    private static bool CanMove<T>(ObservableCollection<T> items, T? item, int delta)
        where T : class => item is not null && items.IndexOf(item) + delta is >= 0 and var target && target < items.Count;

    private static void Move<T>(ObservableCollection<T> items, T? item, int delta) where T : class
    {
        if (!CanMove(items, item, delta))
        {
            return;
        }
        var index = items.IndexOf(item!);
        // ObservableCollection.Move raises one CollectionChanged, which refreshes the commands and
        // the previews through the handlers attached in the constructor.
        items.Move(index, index + delta);
    }

    private void ApplyPreset()
    {
        var schema = SelectedSchema;
        if (schema is null)
        {
            return;
        }
        // The preset chosen on the schema is applied first; the steps below then adjust the result
        // for this dialog.
        var preset = schema.SelectedPreset;
        schema.ApplyPreset(preset);
        // A FamilyCaldaBex schema that isn't primary copies prefix, start, padding and suffix from
        // a primary schema at BegDoc level, so both number on the same base.
        if (preset == NumberingPreset.FamilyCaldaBex)
        {
            var primary = Schemas.FirstOrDefault(s => s.IsPrimary);
            if (primary?.Level == NumberingLevel.Document && primary != schema)
            {
                // Seed the attachment numbering from the primary BEGDOC schema.
                schema.Prefix = primary.Prefix;
                schema.StartNumber = primary.StartNumber;
                schema.Padding = primary.Padding;
                schema.Suffix = primary.Suffix;
            }
        }
        // A schema that isn't primary doesn't take the stamp.
        var dropStamp = !schema.IsPrimary &&
            preset is NumberingPreset.BegDoc or NumberingPreset.BateStampEachPage or NumberingPreset.FamilyCaldaBex;
        if (dropStamp)
        {
            schema.StampEnabled = false;
            if (preset == NumberingPreset.FamilyCaldaBex && schema.Name.StartsWith("Schema", StringComparison.Ordinal))
            {
                schema.Name = UniqueSchemaName("BegAtt");
            }
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Every schema command's availability depends on the selection or on the list, so all of them
    /// are re-evaluated together.
    /// </summary>
    private void NotifySchemaCommands()
    {
        DuplicateSchemaCommand.NotifyCanExecuteChanged();
        RemoveSchemaCommand.NotifyCanExecuteChanged();
        SetPrimaryCommand.NotifyCanExecuteChanged();
        MoveSchemaUpCommand.NotifyCanExecuteChanged();
        MoveSchemaDownCommand.NotifyCanExecuteChanged();
        ApplyPresetCommand.NotifyCanExecuteChanged();
    }

    private void NotifyEndorsementCommands()
    {
        RemoveEndorsementCommand.NotifyCanExecuteChanged();
        MoveEndorsementUpCommand.NotifyCanExecuteChanged();
        MoveEndorsementDownCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Distinct keeps the first spelling of names that differ only in case, for example "Main" over
    /// a later "main".
    /// </summary>
    private IReadOnlyList<string> CurrentSchemaNames()
        => [.. Schemas.Select(s => s.Name.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// For example, "Main" and "main " trim and group together, yielding the single key "Main" from
    /// the first of them.
    /// </summary>
    private IEnumerable<string> DuplicateSchemaNames()
        => Schemas.Select(s => s.Name.Trim()).Where(n => n.Length > 0)
            .GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key);

    /// <summary>A name no schema has yet: the base name, or the base name numbered from 2 when it is taken.</summary>
    private string UniqueSchemaName(string baseName)
    {
        // Names are compared after trimming and ignoring case, the same rule the duplicate check
        // uses.
        bool Taken(string name) => Schemas.Any(s => string.Equals(s.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
        if (!Taken(baseName))
        {
            return baseName;
        }
        // Numbering starts at 2: with "Schema" and "Schema 2" taken, the result is "Schema 3".
        var number = 2;
        while (Taken($"{baseName} {number}"))
        {
            number++;
        }
        return $"{baseName} {number}";
    }

    private void RebuildTokenSchemaChoices()
    {
        // The current choice is kept when a schema of that name still exists; otherwise it falls
        // back to the primary-schema entry.
        var chosen = SelectedTokenSchema;
        TokenSchemaChoices.Clear();
        TokenSchemaChoices.Add(PrimarySchemaChoice);
        foreach (var name in _schemaNames)
        {
            TokenSchemaChoices.Add(name);
        }
        SelectedTokenSchema = chosen is not null && TokenSchemaChoices.Contains(chosen) ? chosen : PrimarySchemaChoice;
    }

    private void SetOutput<T>(T oldValue, T newValue, Action<ExportSettings, T> apply,
        [CallerMemberName] string propertyName = null!)
    {
        // This SetProperty overload writes the value into _export through the callback and raises
        // the change notice under the caller's name; the layout preview is refreshed only when the
        // value changed.
        if (SetProperty(oldValue, newValue, _export, apply, propertyName))
        {
            RefreshLayoutPreview();
        }
    }

    /// <summary>
    /// The settings are serialized as one anonymous object, so a change in any serialized field, or
    /// in schema order, yields a different string.
    /// </summary>
    private static string Fingerprint(IEnumerable<NumberingSchema> schemas, string primaryId, ExportSettings export)
        => JsonSerializer.Serialize(new { Schemas = schemas, PrimaryId = primaryId, Export = export });

    /// <summary>Refreshes what depends on the load-file profile: the layout preview and the date format hint.</summary>
    private void OnLoadFileChanged()
    {
        RefreshLayoutPreview();
        OnPropertyChanged(nameof(TokenFormatHint));
    }

    /// <summary>
    /// Returns null instead of throwing, so a source that can't be read doesn't stop the dialog
    /// from opening.
    /// </summary>
    private static NamingContext? CreateNaming(Func<NamingContext> create)
    {
        try
        {
            return create();
        }
        catch (Exception exception)
        {
            // Without the file names and titles the preview goes on with numbers only.
            AppLog.Warn("The numbering preview couldn't read the file names and titles", exception);
            return null;
        }
    }

    /// <summary>The preview with nothing imported: a parent with two attachments and a stand-alone document, in
    /// two sources.</summary>
    private static (List<PageRecord> Pages, List<SourceFile> Sources) BuildSample()
    {
        // The Break marks open the documents: a parent at Contract.pdf page 0 with attachments at
        // pages 3 and 5, and a parent at Invoice.pdf page 0.
        var pages = new List<PageRecord>
        {
            new() { SourceId = 1, SourcePageIndex = 0, Break = BreakType.Document, Title = "Master Agreement" },
            new() { SourceId = 1, SourcePageIndex = 1 },
            new() { SourceId = 1, SourcePageIndex = 2 },
            new() { SourceId = 1, SourcePageIndex = 3, Break = BreakType.Attachment, Title = "Exhibit A" },
            new() { SourceId = 1, SourcePageIndex = 4 },
            new() { SourceId = 1, SourcePageIndex = 5, Break = BreakType.Attachment, Title = "Exhibit B" },
            new() { SourceId = 2, SourcePageIndex = 0, Break = BreakType.Document },
            new() { SourceId = 2, SourcePageIndex = 1 },
        };
        // Each source's PageCount matches the number of sample pages that carry its SourceId: six
        // and two.
        var sources = new List<SourceFile>
        {
            new() { Id = 1, Path = "Contract.pdf", PageCount = 6 },
            new() { Id = 2, Path = "Invoice.pdf", PageCount = 2 },
        };
        return (pages, sources);
    }
    #endregion
}
