/*
 * Holds the General page's output folder and theme until the dialog closes, when ToChoice packs
 * them into a PreferencesChoice. Every folder edit reruns Refresh, which asks DefaultOutputFolder
 * for a problem text; an empty text enables saving, and the standard-folder flag and command are
 * updated at the same time. A theme choice goes to the preview callback at once, so the app
 * recolors before OK is pressed.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// Bindable state behind Preferences → General. Holds the chosen folder and theme until
/// they are saved, and reports what makes the chosen folder unusable.
/// </summary>
public sealed class PreferencesViewModel : ObservableObject
{
    private readonly Action<AppTheme> _previewTheme;
    private string _outputFolder;
    private AppTheme _theme;
    private string _folderProblem = "";

    public PreferencesViewModel(string defaultOutputFolder, AppTheme theme, Action<AppTheme> previewTheme, bool isHighContrast)
    {
        _previewTheme = previewTheme ?? throw new ArgumentNullException(nameof(previewTheme));
        // The stored setting is converted to display form here, and ToChoice converts it back with
        // ToSetting.
        _outputFolder = DefaultOutputFolder.ForDisplay(defaultOutputFolder);
        _theme = theme;
        IsHighContrast = isHighContrast;
        SetThemeCommand = new RelayCommand<AppTheme>(SetTheme);
        // Sets the fallback folder. The command is enabled only while the current folder isn't the
        // standard one.
        UseStandardFolderCommand = new RelayCommand(() => OutputFolder = AppSettings.FallbackOutputFolder, () => !IsStandardFolder);
        Refresh();
    }

    public string OutputFolder
    {
        get => _outputFolder;
        set
        {
            // Null becomes "", so Refresh and the folder checks never receive null. Refresh runs
            // only on an actual change.
            if (SetProperty(ref _outputFolder, value ?? ""))
            {
                Refresh();
            }
        }
    }

    public string FolderProblem
    {
        get => _folderProblem;
        private set => SetProperty(ref _folderProblem, value);
    }

    public bool IsStandardFolder => DefaultOutputFolder.IsFallback(_outputFolder);

    public bool CanSave => FolderProblem.Length == 0;

    public AppTheme Theme
    {
        get => _theme;
        private set
        {
            if (!SetProperty(ref _theme, value))
            {
                return;
            }
            // The app recolors as you choose, not when OK is pressed.
            OnPropertyChanged(nameof(IsSystemTheme));
            OnPropertyChanged(nameof(IsLightTheme));
            OnPropertyChanged(nameof(IsDarkTheme));
            _previewTheme(value);
        }
    }

    public bool IsSystemTheme => Theme == AppTheme.System;
    public bool IsLightTheme => Theme == AppTheme.Light;
    public bool IsDarkTheme => Theme == AppTheme.Dark;

    /// <summary>
    /// True under high contrast, where the theme choice is greyed out.
    /// </summary>
    public bool IsHighContrast { get; }

    public IRelayCommand<AppTheme> SetThemeCommand { get; }

    public IRelayCommand UseStandardFolderCommand { get; }

    public PreferencesChoice ToChoice() => new(DefaultOutputFolder.ToSetting(_outputFolder), Theme);

    /// <summary>
    /// Command target for the three theme buttons. An unchanged choice only re-raises the flags and
    /// skips the preview.
    /// </summary>
    private void SetTheme(AppTheme theme)
    {
        if (Theme == theme)
        {
            // SetProperty only reports changes, so the choices are refreshed here to show
            // the current theme again.
            OnPropertyChanged(nameof(IsSystemTheme));
            OnPropertyChanged(nameof(IsLightTheme));
            OnPropertyChanged(nameof(IsDarkTheme));
            return;
        }

        Theme = theme;
    }

    private void Refresh()
    {
        // A null problem means the folder is usable and is stored as "", which is what CanSave
        // tests.
        FolderProblem = DefaultOutputFolder.Problem(_outputFolder) ?? "";
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(IsStandardFolder));
        // The command's CanExecute depends on IsStandardFolder, which changes with the folder, so
        // the button must be told to re-query it.
        UseStandardFolderCommand.NotifyCanExecuteChanged();
    }
}
