/*
 * Holds the editable combined-PDF and portfolio names for the review dialog, prefilled by
 * expanding the saved name settings against the output basis. Every edit goes through Set, which
 * re-raises all derived properties, so problems, validity and the changed flag are recomputed from
 * the two text fields on each read. ToSettings writes only names that are shown, changed and free
 * of problems into a cloned copy of the export settings.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.Core.Export;

namespace SelsaRel.App.Dialogs;

public sealed partial class SplitNameReviewNamesViewModel : ObservableObject
{
    public const string UntitledHint = "The names follow the project's name, and the project isn't saved yet: type a name here, or save the project first.";
    private readonly SplitNameOutputBasis _basis;
    private readonly bool _isSaved;
    private readonly string _originalCombined;
    private readonly string _originalPortfolio;
    private readonly string _prefilledCombined;
    private readonly string _prefilledPortfolio;
    private string _combinedName;
    private string _portfolioName;

    public SplitNameReviewNamesViewModel(ExportSettings export, SplitNameOutputBasis basis, bool isSaved)
    {
        ArgumentNullException.ThrowIfNull(export);
        // A missing SplitName section is read as default settings.
        var settings = export.SplitName ?? new SplitNameSettings();
        _basis = basis;
        _isSaved = isSaved;
        ShowsCombined = settings.WriteCombinedPdf;
        ShowsPortfolio = settings.WritePortfolio;
        _originalCombined = settings.CombinedFileName;
        _originalPortfolio = settings.PortfolioFileName;
        // The prefilled values are kept apart from the editable fields so CombinedChanged and
        // PortfolioChanged can compare against them later.
        _prefilledCombined = SplitNameOutputNames.Expand(_originalCombined, SplitNameOutput.Combined, basis);
        _prefilledPortfolio = SplitNameOutputNames.Expand(_originalPortfolio, SplitNameOutput.Portfolio, basis);
        _combinedName = _prefilledCombined;
        _portfolioName = _prefilledPortfolio;
    }

    public bool ShowsCombined { get; }

    public bool ShowsPortfolio { get; }

    public bool HasAny => ShowsCombined || ShowsPortfolio;

    public string CombinedName
    {
        get => _combinedName;
        // Null from a binding is stored as an empty string, so Trim and the comparisons never see
        // null.
        set => Set(ref _combinedName, value ?? "");
    }

    public string PortfolioName
    {
        get => _portfolioName;
        set => Set(ref _portfolioName, value ?? "");
    }

    public string CombinedPlaceholder => SplitNameOutputNames.Automatic(SplitNameOutput.Combined, _basis);

    public string PortfolioPlaceholder => SplitNameOutputNames.Automatic(SplitNameOutput.Portfolio, _basis);

    public bool IsCombinedEmpty => string.IsNullOrWhiteSpace(_combinedName);

    public bool IsPortfolioEmpty => string.IsNullOrWhiteSpace(_portfolioName);

    public string CombinedProblem => ShowsCombined ? NameProblem(_combinedName, SplitNameOutput.Combined) : "";

    /// <summary>
    /// The portfolio's own file-name problem comes first; the same-name check runs only when both
    /// outputs are shown and the combined name is valid, and compares the resolved file names
    /// ignoring case, so two names differing only in letter case collide.
    /// </summary>
    public string PortfolioProblem =>
        !ShowsPortfolio ? "" : NameProblem(_portfolioName, SplitNameOutput.Portfolio) is { Length: > 0 } file
            ? file
            : ShowsCombined && CombinedProblem.Length == 0 &&
              string.Equals(FileName(_combinedName, SplitNameOutput.Combined), FileName(_portfolioName, SplitNameOutput.Portfolio), StringComparison.OrdinalIgnoreCase)
                ? "The combined PDF and the portfolio can't have the same name."
                : "";

    public bool IsValid => CombinedProblem.Length == 0 && PortfolioProblem.Length == 0;

    public bool IsChanged => CombinedChanged || PortfolioChanged;

    /// <summary>
    /// <see cref="UntitledHint"/> while the project is unsaved and a shown name still follows the
    /// project's name, untouched; empty otherwise.
    /// </summary>
    public string Hint =>
        !_isSaved && (ShowsCombined && !CombinedChanged && SplitNameOutputNames.IsAutomatic(_originalCombined, SplitNameOutput.Combined)
            || ShowsPortfolio && !PortfolioChanged && SplitNameOutputNames.IsAutomatic(_originalPortfolio, SplitNameOutput.Portfolio))
            ? UntitledHint
            : "";

    public bool HasHint => Hint.Length > 0;

    public ExportSettings? ToSettings(ExportSettings export)
    {
        ArgumentNullException.ThrowIfNull(export);
        // On a collision neither name is written: the portfolio already fails on its problem text,
        // and this flag holds the combined name back too.
        var collision = PortfolioProblem == "The combined PDF and the portfolio can't have the same name.";
        var combined = ShowsCombined && CombinedChanged && CombinedProblem.Length == 0 && !collision;
        var portfolio = ShowsPortfolio && PortfolioChanged && PortfolioProblem.Length == 0;
        // Null means there is nothing to write.
        if (!combined && !portfolio)
            return null;
        var copy = export.Clone();
        var settings = copy.SplitName ??= new SplitNameSettings();
        if (combined)
            settings.CombinedFileName = Setting(_combinedName, _originalCombined, SplitNameOutput.Combined);
        if (portfolio)
            settings.PortfolioFileName = Setting(_portfolioName, _originalPortfolio, SplitNameOutput.Portfolio);
        return copy;
    }

    /// <summary>
    /// The comparison is ordinal, so retyping the prefilled name in different case counts as a
    /// change.
    /// </summary>
    private bool CombinedChanged => !string.Equals(_combinedName.Trim(), _prefilledCombined, StringComparison.Ordinal);

    private bool PortfolioChanged => !string.Equals(_portfolioName.Trim(), _prefilledPortfolio, StringComparison.Ordinal);

    /// <summary>
    /// Blank text, or text that expands to the automatic name, goes through NameSetting with an
    /// empty entry instead of being stored literally.
    /// </summary>
    private string Setting(string text, string original, SplitNameOutput output) =>
        IsAutomaticText(text, output) ? SplitNameExportViewModel.NameSetting("", original, output) : text.Trim();

    private bool IsAutomaticText(string text, SplitNameOutput output) =>
        string.IsNullOrWhiteSpace(text) || string.Equals(SplitNameOutputNames.Expand(text, output, _basis), SplitNameOutputNames.Automatic(output, _basis), StringComparison.Ordinal);

    private string FileName(string text, SplitNameOutput output) => Services.SplitNameText.FileName(text, output, _basis);

    private string NameProblem(string text, SplitNameOutput output) => Services.SplitNameText.FileNameProblem(FileName(text, output)) ?? "";

    /// <summary>
    /// Derived notifications are raised only when the stored value actually changed.
    /// </summary>
    private void Set(ref string field, string value, [CallerMemberName] string? name = null)
    {
        if (!SetProperty(ref field, value, name))
            return;
        foreach (var derived in Derived)
            OnPropertyChanged(derived);
    }

    /// <summary>
    /// Every property computed from the two name fields must be listed here, or the view keeps its
    /// old value after an edit.
    /// </summary>
    private static readonly string[] Derived =
    [
        nameof(IsCombinedEmpty), nameof(IsPortfolioEmpty), nameof(CombinedProblem),
        nameof(PortfolioProblem), nameof(IsValid), nameof(IsChanged), nameof(Hint), nameof(HasHint)
    ];
}
