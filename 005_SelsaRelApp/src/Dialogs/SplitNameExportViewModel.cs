/*
 * Holds an editable copy of export settings for the Split Name dialog and checks them. The
 * constructor clones the project's settings and copies each choice into a field; blank name fields
 * stand for automatic names. Every editable property goes through Set, which re-raises all problem
 * and preview properties, so the dialog's messages and its accept button always follow the latest
 * edit. ToSettings lays the choices over a fresh clone, with NameSetting deciding which file names
 * are stored. Apply writes the result into a ProjectSession only when it serializes differently
 * from what the project already has.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.App.Services;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// The parts of a Split Name save that the dialog edits, held apart from the dialog so the
/// rules about them can be tested without putting a window on the screen.
///
/// <para>
/// What is edited is the whole <see cref="ExportSettings"/>, and it is applied through
/// <see cref="Apply"/>, which marks the project's settings as changed.
/// </para>
/// </summary>
public sealed class SplitNameExportViewModel : ObservableObject
{
    public const string NoOutputProblem = "Choose at least one output: a PDF per document, a combined PDF or a portfolio.";
    public const string SameNameProblem = "The combined PDF and the portfolio can't have the same name.";

    /// <summary>
    /// A clone, so edits in the dialog never touch the caller's settings object.
    /// </summary>
    private readonly ExportSettings _original;
    private readonly SplitNameOutputBasis _basis;

    // The fields a name was typed from on entry, so an output someone didn't touch keeps
    // following the project -- see NameSetting.
    private readonly string _originalCombined;
    private readonly string _originalPortfolio;

    private string _outputFolder;
    private SplitNameLayout _layout;
    private bool _writeDocumentPdfs;
    private bool _writeCombinedPdf;
    private string _combinedFileName;
    private bool _writePortfolio;
    private string _portfolioFileName;
    private bool _exportText;
    private TextSource _textSource;
    private bool _titleIsName;
    private bool _overwriteExisting;

    public SplitNameExportViewModel(ExportSettings settings, SplitNameOutputBasis basis)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _original = settings.Clone();
        _basis = basis;
        // A project without Split Name settings starts from a new SplitNameSettings' defaults.
        var setting = _original.SplitName ?? new SplitNameSettings();
        _outputFolder = _original.OutputFolder ?? "";
        _layout = setting.Layout;
        _writeDocumentPdfs = setting.WriteDocumentPdfs;
        _writeCombinedPdf = setting.WriteCombinedPdf;
        _originalCombined = setting.CombinedFileName ?? "";
        _originalPortfolio = setting.PortfolioFileName ?? "";
        // A stored name that is the automatic one shows as an empty box, so the placeholder shows
        // instead; only a typed name fills the box.
        _combinedFileName = SplitNameOutputNames.IsAutomatic(_originalCombined, SplitNameOutput.Combined)
            ? "" : _originalCombined;
        _writePortfolio = setting.WritePortfolio;
        _portfolioFileName = SplitNameOutputNames.IsAutomatic(_originalPortfolio, SplitNameOutput.Portfolio)
            ? "" : _originalPortfolio;
        _exportText = _original.ExportText;
        // Without OCR settings, the default OcrSettings' source is used.
        _textSource = (_original.Ocr ?? new OcrSettings()).Source;
        _titleIsName = setting.TitleIsName;
        _overwriteExisting = _original.OverwriteExisting;
    }

    /// <summary>
    /// Where the files go.
    /// </summary>
    public string OutputFolder
    {
        get => _outputFolder;
        // Null becomes "", so the derived properties never see null.
        set => Set(ref _outputFolder, value ?? "");
    }

    /// <summary>
    /// Null from the check becomes "" so every problem property can be tested by Length.
    /// </summary>
    public string FolderProblem
        => NewProjectSetup.OutputFolderProblem(_outputFolder) ?? "";

    public SplitNameLayout Layout
    {
        get => _layout;
        set
        {
            // Uses SetProperty directly, so only the radio flags and the example are raised, not
            // the problems.
            if (!SetProperty(ref _layout, value))
                return;
            OnPropertyChanged(nameof(IsFlat));
            OnPropertyChanged(nameof(IsFolderPerSource));
            OnPropertyChanged(nameof(FolderExample));
        }
    }

    public bool IsFlat
    {
        get => _layout == SplitNameLayout.Flat;
        // Setting false is ignored; a radio button turning off never changes the layout, only the
        // one turning on does.
        set { if (value) Layout = SplitNameLayout.Flat; }
    }

    public bool IsFolderPerSource
    {
        get => _layout == SplitNameLayout.FolderPerSource;
        set { if (value) Layout = SplitNameLayout.FolderPerSource; }
    }

    /// <summary>
    /// What the arrangement looks like on disk, shown next to the choice.
    /// </summary>
    public string FolderExample => "For example " + SplitNameText.FolderExample(_layout);

    public bool WriteDocumentPdfs
    {
        get => _writeDocumentPdfs;
        set => Set(ref _writeDocumentPdfs, value);
    }

    public bool WriteCombinedPdf
    {
        get => _writeCombinedPdf;
        set => Set(ref _writeCombinedPdf, value);
    }

    public string CombinedFileName
    {
        get => _combinedFileName;
        set => Set(ref _combinedFileName, value ?? "");
    }

    /// <summary>
    /// Empty when the resolved name has a problem, so an invalid name never gets a preview.
    /// </summary>
    public string CombinedPreview => Preview(_combinedFileName, SplitNameOutput.Combined);
    public bool IsCombinedAutomatic => string.IsNullOrWhiteSpace(_combinedFileName);
    public string CombinedPlaceholder => Placeholder(SplitNameOutput.Combined);

    /// <summary>
    /// A preview only appears for a typed, valid name; an automatic name shows through the
    /// placeholder instead.
    /// </summary>
    public bool ShowsCombinedPreview => !IsCombinedAutomatic && CombinedPreview.Length > 0;

    /// <summary>
    /// An output that is switched off never reports a name problem.
    /// </summary>
    public string CombinedProblem
        => _writeCombinedPdf ? NameProblem(_combinedFileName, SplitNameOutput.Combined) : "";

    public bool WritePortfolio
    {
        get => _writePortfolio;
        set => Set(ref _writePortfolio, value);
    }

    /// <summary>
    /// The portfolio's file name. Empty means the automatic name, and the preview shows
    /// what a typed name comes out as from the project's fields.
    /// </summary>
    public string PortfolioFileName
    {
        get => _portfolioFileName;
        set => Set(ref _portfolioFileName, value ?? "");
    }

    public string PortfolioPreview => Preview(_portfolioFileName, SplitNameOutput.Portfolio);
    public bool IsPortfolioAutomatic => string.IsNullOrWhiteSpace(_portfolioFileName);
    public string PortfolioPlaceholder => Placeholder(SplitNameOutput.Portfolio);

    public bool ShowsPortfolioPreview => !IsPortfolioAutomatic && PortfolioPreview.Length > 0;

    public string PortfolioProblem
        => _writePortfolio ? NameProblem(_portfolioFileName, SplitNameOutput.Portfolio) : "";

    /// <summary>
    /// No output chosen, or the combined PDF and the portfolio ending up with the same
    /// name. The names are compared only once each is valid on its own.
    /// </summary>
    public string OutputsProblem
    {
        get
        {
            if (!_writeDocumentPdfs && !_writeCombinedPdf && !_writePortfolio)
                return NoOutputProblem;
            // Names are compared only when both outputs are on and each is valid, as resolved
            // against the basis and ignoring case, so a typed "Bundle" and an automatic name
            // resolving to "bundle" clash too.
            if (_writeCombinedPdf && _writePortfolio
                && CombinedProblem.Length == 0 && PortfolioProblem.Length == 0
                && string.Equals(
                    SplitNameText.FileName(_combinedFileName, SplitNameOutput.Combined, _basis),
                    SplitNameText.FileName(_portfolioFileName, SplitNameOutput.Portfolio, _basis),
                    StringComparison.OrdinalIgnoreCase))
                return SameNameProblem;
            return "";
        }
    }

    public bool ExportText
    {
        get => _exportText;
        set => Set(ref _exportText, value);
    }

    /// <summary>
    /// Where the exported text comes from: the text layer only, the text layer then OCR,
    /// or OCR throughout.
    /// </summary>
    public TextSource TextSource
    {
        get => _textSource;
        set
        {
            // Like Layout, only the three radio flags are raised; the text source takes no part in
            // any problem.
            if (!SetProperty(ref _textSource, value))
                return;
            OnPropertyChanged(nameof(UseTextLayerOnly));
            OnPropertyChanged(nameof(UseTextLayerThenOcr));
            OnPropertyChanged(nameof(UseOcrAll));
        }
    }

    public bool UseTextLayerOnly
    {
        get => _textSource == TextSource.TextLayerOnly;
        set { if (value) TextSource = TextSource.TextLayerOnly; }
    }

    public bool UseTextLayerThenOcr
    {
        get => _textSource == TextSource.TextLayerWithOcrFallback;
        set { if (value) TextSource = TextSource.TextLayerWithOcrFallback; }
    }

    public bool UseOcrAll
    {
        get => _textSource == TextSource.OcrAll;
        set { if (value) TextSource = TextSource.OcrAll; }
    }

    public bool TitleIsName
    {
        get => _titleIsName;
        // Plain SetProperty: these two choices raise no derived properties.
        set => SetProperty(ref _titleIsName, value);
    }

    public bool OverwriteExisting
    {
        get => _overwriteExisting;
        set => SetProperty(ref _overwriteExisting, value);
    }

    /// <summary>
    /// The first thing wrong: the folder first, then the outputs together, then each
    /// output's name, prefixed with which output it is.
    /// </summary>
    public string Problem
    {
        get
        {
            // Only the first problem found is shown, in this order, so a folder problem hides
            // every name problem.
            if (FolderProblem is { Length: > 0 } folder)
                return folder;
            if (OutputsProblem is { Length: > 0 } both)
                return both;
            if (CombinedProblem is { Length: > 0 } combined)
                return "Combined PDF: " + combined;
            if (PortfolioProblem is { Length: > 0 } portfolio)
                return "Portfolio: " + portfolio;
            return "";
        }
    }

    /// <summary>
    /// True only when the folder, the outputs together and both names are all free of problems.
    /// </summary>
    public bool CanAccept => Problem.Length == 0;

    /// <summary>The settings to export with--the dialog's choices applied over a copy of
    /// the project's own, so anything the dialog doesn't show (its mode, for one) survives.</summary>
    public ExportSettings ToSettings()
    {
        // Cloned from the constructor's copy, so each call returns a new object that shares
        // nothing with the caller's settings.
        var settings = _original.Clone();
        // The folder is trimmed only here, when settings are produced.
        settings.OutputFolder = _outputFolder.Trim();
        settings.OverwriteExisting = _overwriteExisting;
        settings.ExportText = _exportText;
        (settings.Ocr ??= new OcrSettings()).Source = _textSource;
        // Split Name settings are built from the dialog's fields, with the names passed through
        // NameSetting.
        settings.SplitName = new SplitNameSettings
        {
            Layout = _layout,
            WriteDocumentPdfs = _writeDocumentPdfs,
            WriteCombinedPdf = _writeCombinedPdf,
            CombinedFileName = NameSetting(_combinedFileName, _originalCombined, SplitNameOutput.Combined),
            WritePortfolio = _writePortfolio,
            PortfolioFileName = NameSetting(_portfolioFileName, _originalPortfolio, SplitNameOutput.Portfolio),
            TitleIsName = _titleIsName,
        };
        return settings;
    }

    /// <summary>
    /// The chosen settings into <paramref name="session"/>'s project, which is then told
    /// that its settings changed.
    /// </summary>
    /// <returns>Whether anything changed.</returns>
    public static bool Apply(ProjectSession session, ExportSettings edited)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(edited);
        // Compared by their JSON, so an edit that serializes identically leaves the project
        // untouched and raises no notification.
        if (JsonSerializer.Serialize(session.Project.Export) == JsonSerializer.Serialize(edited))
            return false;
        // The edited object itself is stored, not a copy.
        session.Project.Export = edited;
        session.NotifySettingsChanged();
        return true;
    }

    /// <summary>
    /// What a typed name comes out as when saved, blank meaning follow the project.
    /// Blanking a name that had been typed goes back on following the project rather than
    /// freezing in what it happened to be then; an automatic name the project already had
    /// is kept as it was. A typed name is a choice and is kept.
    /// </summary>
    public static string NameSetting(string? typed, string? original, SplitNameOutput output)
    {
        // Worked cases: "  Bundle " gives "Bundle"; a blank box whose original was automatic gives
        // that original back; a blank box whose original was the typed "Old" gives "", so the name
        // follows the project again.
        var trimmed = (typed ?? "").Trim();
        if (trimmed.Length > 0)
            return trimmed;
        return SplitNameOutputNames.IsAutomatic(original, output) ? original ?? "" : "";
    }

    private string Preview(string? typed, SplitNameOutput output)
    {
        // The typed name is resolved against the basis; a valid result gets ".pdf", for example
        // "Bundle" becomes "Bundle.pdf".
        var basename = SplitNameText.FileName(typed, output, _basis);
        return SplitNameText.FileNameProblem(basename) is not null ? "" : basename + ".pdf";
    }

    /// <summary>
    /// Shows the name an empty box would produce, with the same ".pdf" ending as the preview.
    /// </summary>
    private string Placeholder(SplitNameOutput output)
        => "Automatic: " + SplitNameOutputNames.Automatic(output, _basis) + ".pdf";

    /// <summary>
    /// Null from FileNameProblem becomes "", meaning no problem.
    /// </summary>
    private string NameProblem(string? typed, SplitNameOutput output)
        => SplitNameText.FileNameProblem(SplitNameText.FileName(typed, output, _basis)) ?? "";

    /// <summary>
    /// The Set every editable property shares, raising the derived properties--problems
    /// and previews--after a change.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Unchanged values raise nothing, not even the edited property.
        if (!SetProperty(ref field, value, name))
            return;
        foreach (var derived in Derived)
            OnPropertyChanged(derived);
    }

    /// <summary>
    /// Every property raised after any edit; a new problem or preview property has to be listed
    /// here or the dialog won't refresh it. Problem and CanAccept come last, after the parts they
    /// read.
    /// </summary>
    private static readonly string[] Derived =
    [
        nameof(FolderProblem), nameof(CombinedPreview), nameof(CombinedProblem), nameof(IsCombinedAutomatic),
        nameof(ShowsCombinedPreview), nameof(PortfolioPreview), nameof(PortfolioProblem),
        nameof(IsPortfolioAutomatic), nameof(ShowsPortfolioPreview), nameof(OutputsProblem),
        nameof(Problem), nameof(CanAccept),
    ];
}
