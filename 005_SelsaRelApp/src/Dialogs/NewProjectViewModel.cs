/*
 * Holds the dialog's inputs as raw strings and recomputes every derived value whenever one of them
 * actually changes. Each input setter and the mode setter call Refresh, which asks NewProjectSetup
 * for per-row problems, the first-ID preview and a complete setup. The derived properties have
 * private setters or no setters, so only Refresh changes them. CanCreate and Setup read _setup
 * directly, so Refresh announces them by hand. The constructor seeds the strings from an existing
 * setup and runs Refresh once, so the dialog opens with its preview and problems already filled
 * in.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// The New project dialog's state: the numbering inputs (prefix, start number, padding), live-validated with a
/// first-ID preview, and an output folder. The setup itself is produced by <see cref="NewProjectSetup"/>; this
/// class only wires it to the inputs.
/// </summary>
public sealed class NewProjectViewModel : ObservableObject
{
    private ProjectMode _mode;
    private string _prefix;
    private string _startNumber;
    private string _padding;
    private string _outputFolder;
    private string _firstId = "";
    private string _numberingProblem = "";
    private string _folderProblem = "";
    /// <summary>
    /// Null whenever TryCreate rejects the current inputs; only Refresh assigns it.
    /// </summary>
    private NewProjectSetup? _setup;

    public NewProjectViewModel(NewProjectSetup initial)
    {
        ArgumentNullException.ThrowIfNull(initial);
        _prefix = initial.Prefix;
        // The numbers are formatted with the invariant culture, so the seeded text does not depend
        // on the user's culture settings.
        _startNumber = initial.StartNumber.ToString(CultureInfo.InvariantCulture);
        _padding = initial.Padding.ToString(CultureInfo.InvariantCulture);
        _outputFolder = initial.OutputFolder;
        // Any mode other than SplitName becomes Production, so the dialog always starts in one of
        // the two modes its radio buttons offer.
        _mode = initial.Mode == ProjectMode.SplitName ? ProjectMode.SplitName : ProjectMode.Production;
        SetModeCommand = new RelayCommand<ProjectMode>(SetMode);
        // The fields above were assigned directly rather than through the setters, so the derived
        // values must be computed explicitly once.
        Refresh();
    }

    /// <summary>Which of the two project modes the new project uses: <see cref="ProjectMode.Production"/> (the default) or <see cref="ProjectMode.SplitName"/>, which writes named PDFs.</summary>
    public ProjectMode Mode
    {
        get => _mode;
        set
        {
            // SetProperty returns false when the value is unchanged, and then nothing is
            // re-announced or recomputed.
            if (!SetProperty(ref _mode, value))
            {
                return;
            }

            // These properties are computed from _mode and have no setters, so they must be
            // announced by hand.
            OnPropertyChanged(nameof(IsProduction));
            OnPropertyChanged(nameof(IsSplitName));
            OnPropertyChanged(nameof(OutputFolderHint));
            OnPropertyChanged(nameof(MoreSettingsToolTip));
            // Refresh is needed because NumberingProblem is blanked in SplitName mode and
            // TryCreate receives the mode.
            Refresh();
        }
    }

    public bool IsProduction => _mode == ProjectMode.Production;
    public bool IsSplitName => _mode == ProjectMode.SplitName;

    /// <summary>Command handler for the Production / Split by Name radio buttons ("set this mode explicitly" rather than "toggle").</summary>
    public IRelayCommand<ProjectMode> SetModeCommand { get; }

    /// <summary>The hint under the output folder, describing what an export writes there in the current mode.</summary>
    public string OutputFolderHint => IsSplitName
        ? "The named PDFs are written straight into it (the folder is created if it doesn't exist). The default for new projects is set in File › Preferences…"
        : "Each export writes a volume folder inside it (the folder is created if it doesn't exist). The default for new projects is set in File › Preferences…";

    /// <summary>The tooltip of the button that creates the project and then opens the mode's settings dialog.</summary>
    public string MoreSettingsToolTip => IsSplitName
        ? "Creates the project with these values, then opens Export settings"
        : "Creates the project with these values, then opens Production settings";

    private void SetMode(ProjectMode mode)
    {
        // A different mode goes through the Mode setter, which raises every dependent notification
        // and refreshes.
        if (_mode != mode)
        {
            Mode = mode;
            return;
        }

        // Already chosen — still re-publish the mode flags, so the radio buttons re-sync with the current mode.
        OnPropertyChanged(nameof(IsProduction));
        OnPropertyChanged(nameof(IsSplitName));
    }

    public string Prefix
    {
        get => _prefix;
        set
        {
            // A null from the binding is stored as "", so the problem checks and TryCreate always
            // receive a string.
            if (SetProperty(ref _prefix, value ?? ""))
            {
                Refresh();
            }
        }
    }

    public string StartNumber
    {
        get => _startNumber;
        set
        {
            if (SetProperty(ref _startNumber, value ?? ""))
            {
                Refresh();
            }
        }
    }

    public string Padding
    {
        get => _padding;
        set
        {
            if (SetProperty(ref _padding, value ?? ""))
            {
                Refresh();
            }
        }
    }

    public string OutputFolder
    {
        get => _outputFolder;
        set
        {
            if (SetProperty(ref _outputFolder, value ?? ""))
            {
                Refresh();
            }
        }
    }

    /// <summary>The live first-ID preview under the numbering inputs, or "" while the start number or padding is invalid.</summary>
    public string FirstId
    {
        get => _firstId;
        private set => SetProperty(ref _firstId, value);
    }

    /// <summary>The numbering fields' problem, or "" while they're fine — or while <c>SplitName</c> mode is selected.</summary>
    public string NumberingProblem
    {
        get => _numberingProblem;
        private set => SetProperty(ref _numberingProblem, value);
    }

    /// <summary>The output folder's problem, or "" while that row is fine.</summary>
    public string FolderProblem
    {
        get => _folderProblem;
        private set => SetProperty(ref _folderProblem, value);
    }

    /// <summary>Whether the inputs describe a creatable project — the dialog's Create / More settings buttons.</summary>
    public bool CanCreate => _setup is not null;

    /// <summary>The validated setup for the inputs — non-null exactly when <see cref="CanCreate"/>.</summary>
    public NewProjectSetup? Setup => _setup;

    private void Refresh()
    {
        // Each row owns its own problem line under its own input.
        string? startProblem = NewProjectSetup.StartNumberProblem(_startNumber, out var startNumber);
        string? paddingProblem = NewProjectSetup.PaddingProblem(_padding, out var padding);
        // In SplitName mode the numbering fields are not reported; the typed values stay untouched.
        NumberingProblem = IsSplitName ? "" : startProblem ?? paddingProblem ?? "";
        // The preview needs both parsed values, so one bad field blanks it. The preview is still
        // computed in SplitName mode, where the numbering problem is hidden.
        FirstId = startProblem is null && paddingProblem is null ? NewProjectSetup.FormatFirstId(_prefix, startNumber, padding) : "";
        FolderProblem = NewProjectSetup.OutputFolderProblem(_outputFolder) ?? "";
        // TryCreate re-checks all four raw strings together with the mode. Its message is
        // discarded because each row already shows its own problem. Setup becomes non-null only
        // when TryCreate succeeds.
        _setup = NewProjectSetup.TryCreate(_prefix, _startNumber, _padding, _outputFolder, out _, _mode);
        // Raised on every refresh, even when _setup did not change, because neither property has a
        // setter that could raise it.
        OnPropertyChanged(nameof(CanCreate));
        OnPropertyChanged(nameof(Setup));
    }
}
