/*
 * Code-behind for the production settings dialog. It builds a ProductionSettingsViewModel from the
 * session, opens on the requested tab, and sends button clicks either to the view model or to the
 * common file and folder dialogs. OK checks the settings in two stages: blocking problems stop
 * with an alert, and warnings ask for confirmation; only after both does Apply run and the dialog
 * close. While fields are edited, the last focused template text box is remembered so Insert can
 * place a token at its caret. The row classes and ProjectInfoViewModel turn a project summary into
 * display strings and rebuild them from a supplied factory on Refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using SelsaRel.App.Services;
using SelsaRel.Core.Export;

namespace SelsaRel.App.Dialogs;

public partial class ProductionSettingsWindow : Window
{
    /// <summary>
    /// Set only by the field-list focus handler when a TextBox tagged "Template" gains focus, and
    /// cleared when a preset replaces the field list. OnInsertToken still checks that it is visible
    /// and belongs to the selected field before using it.
    /// </summary>
    private TextBox? _lastTemplateBox;

    /// <summary>
    /// InitializeComponent must run first because the named controls used below are created by it.
    /// The schema is selected before DataContext is assigned, so the first binding pass already
    /// sees that selection.
    /// </summary>
    public ProductionSettingsWindow(
        Core.Editing.ProjectSession session,
        WorkerPoolService? workers = null,
        ProductionSettingsTab initialTab = ProductionSettingsTab.Numbering,
        string? schemaId = null)
    {
        InitializeComponent();
        ViewModel = new ProductionSettingsViewModel(session, workers);
        ViewModel.SelectSchema(schemaId);
        DataContext = ViewModel;
        // Any tab value that TabFor doesn't map falls back to the Numbering tab.
        Tabs.SelectedItem = TabFor(initialTab);

        // After the window renders, focus the first control of the opened tab and scroll
        // the selected schema row into view. A deferred move also lets screen readers
        // announce the tab change and the field the user lands on. The Metadata entry
        // point lands on the toggle itself — inside the Output tab it follows the output
        // folder, so it is the one control the caller names directly.
        Loaded += async (_, _) =>
        {
            // Focus is moved before the OCR setup is awaited, so a slow setup never delays where
            // the keyboard lands.
            FocusInitialControl(initialTab);
            await ViewModel.Ocr.InitializeAsync();
        };

        // Each time the window is activated the installed OCR languages are listed
        // again, so a language installed while the window was open shows up.
        Activated += (_, _) => ViewModel.Ocr.RefreshLanguages();
    }

    public ProductionSettingsViewModel ViewModel { get; }

    /// <summary>
    /// Holds what Apply returned. DialogResult is set to true on every accepted OK, so callers read
    /// this property to learn whether anything was actually applied.
    /// </summary>
    public bool Applied { get; private set; }

    /// <summary>
    /// The discard arm covers Numbering and any undefined enum value.
    /// </summary>
    private TabItem TabFor(ProductionSettingsTab tab) => tab switch
    {
        ProductionSettingsTab.Endorsements => EndorsementsTab,
        ProductionSettingsTab.LoadFiles => LoadFilesTab,
        ProductionSettingsTab.Fields => FieldsTab,

        // The Metadata entry point opens Output and focuses the retention toggle;
        // the toggle lives in the Output tab because it only matters when the load
        // file is written.
        ProductionSettingsTab.Output or ProductionSettingsTab.Metadata => OutputTab,
        ProductionSettingsTab.TextOcr => TextOcrTab,
        _ => NumberingTab,
    };

    /// <summary>
    /// Numbering focuses the selected schema row. Metadata scrolls its section into view and
    /// focuses the checkbox inside it. Every other tab focuses its own tab header.
    /// </summary>
    private void FocusInitialControl(ProductionSettingsTab tab)
    {
        switch (tab)
        {
            case ProductionSettingsTab.Numbering:
                FocusSelectedSchema();
                break;

            case ProductionSettingsTab.Metadata:
                MetadataSection.BringIntoView();
                RetainMetadataInput.Focus();
                break;

            default:
                TabFor(tab).Focus();
                break;
        }
    }

    private void FocusSelectedSchema()
    {
        // A virtualized container must exist before keyboard focus can land on it.
        if (SchemaList.SelectedItem is { } item)
        {
            SchemaList.ScrollIntoView(item);
            // UpdateLayout forces the scrolled-to row's container to be generated now, so the
            // lookup below can find it.
            SchemaList.UpdateLayout();
        }

        // With no selection, or no generated container, focus falls back to the schema name box.
        if (SchemaList.ItemContainerGenerator.ContainerFromItem(SchemaList.SelectedItem) is
            ListBoxItem selected)
        {
            selected.Focus();
        }
        else
        {
            SchemaNameInput.Focus();
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Runs before validation, so the checks see what the focused text box currently shows.
        DialogHost.CommitFocusedTextBox();

        // Blocking problems stop the save outright; warnings state the exact
        // consequence and ask once more. Declining leaves the window open — the model
        // is untouched, so no edit is half-applied.
        var blockers = ViewModel.GetBlockingProblems();
        if (blockers.Count > 0)
        {
            // Every blocking problem is listed, each separated by a blank line; nothing is
            // applied.
            DialogHost.Alert(this, "Check the settings", string.Join(Environment.NewLine + Environment.NewLine, blockers), MessageKind.Warning);
            return;
        }

        var warnings = ViewModel.GetWarnings();
        if (warnings.Count > 0 && !DialogHost.Confirm(
                this,
                "Save with warnings?",
                string.Join(Environment.NewLine + Environment.NewLine, warnings),
                "_Save anyway",
                "Keep editing",
                MessageKind.Warning))
        {
            return;
        }

        // Reached only when there are no blockers and every warning was accepted. Setting
        // DialogResult then closes the modal window.
        Applied = ViewModel.Apply();
        DialogResult = true;
    }

    private void OnApplyPreset(object sender, RoutedEventArgs e)
    {
        // Read before the prompt so the preset name can appear in the question.
        var preset = ViewModel.SelectedPreset;

        // Applying a preset rewrites the whole load-file configuration: field order,
        // delimiters, encodings, line ending and the file options. Someone who has
        // spent an hour on their profile deserves that stated plainly before it
        // happens.
        if (!DialogHost.Confirm(
                this,
                "Apply load-file preset",
                $"Replace the current load-file profile with the “{preset}” preset?{Environment.NewLine}{Environment.NewLine}" +
                "Its fields, delimiters, encodings and file options replace yours (the JSON manifest settings are kept). Nothing is saved until you press OK.",
                "_Replace",
                "Cancel",
                MessageKind.Question))
        {
            return;
        }

        _lastTemplateBox = null;
        ViewModel.ApplySelectedPreset();
    }

    private void OnSaveSchema(object sender, RoutedEventArgs e)
    {
        // OverwritePrompt makes the dialog ask before an existing file is replaced; AddExtension
        // appends .json when the user types no extension.
        var dialog = new SaveFileDialog
        {
            Title = "Save the JSON manifest schema",
            Filter = "JSON Schema (*.json)|*.json",
            DefaultExt = ".json",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = "selsarel-production-1.schema.json",
        };

        if (!DialogHost.ShowCommon(dialog, this))
        {
            return;
        }

        try
        {
            // UTF8Encoding(false) writes the schema with no byte-order mark. Only I/O and access
            // failures are caught; they are logged and reported, and any other exception
            // propagates.
            File.WriteAllText(dialog.FileName, ProductionManifest.GetSchemaJson(), new System.Text.UTF8Encoding(false));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Saving the JSON manifest schema failed", exception);
            DialogHost.Alert(this, "Save the schema", "The schema couldn't be saved: " + exception.Message, MessageKind.Warning);
        }
    }

    private void OnBrowseOutputFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose the folder that will receive the production volume" };
        // The current folder is used as the starting point only when it is non-blank after
        // trimming and exists; otherwise the dialog picks its own default.
        var existing = ViewModel.OutputFolder.Trim();
        if (existing.Length > 0 && Directory.Exists(existing))
        {
            dialog.InitialDirectory = existing;
        }

        if (DialogHost.ShowCommon(dialog, this))
        {
            // Cancelling leaves OutputFolder unchanged.
            ViewModel.OutputFolder = dialog.FolderName;
        }

        // Focus returns to the folder box whether or not a folder was chosen.
        OutputFolderInput.Focus();
    }

    // Opening a languages folder that doesn't exist yet would fail silently, which a
    // user reads as "the button does nothing" — so create it first and explain if
    // Explorer still can't open it.
    private void OnOpenLanguagesFolder(object sender, RoutedEventArgs e)
    {
        var folder = WorkerPoolService.UserLanguagesFolder;
        try
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            // The path is quoted so a folder name containing spaces reaches Explorer as a single
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            DialogHost.Alert(this, "Can't open the folder", folder + Environment.NewLine + Environment.NewLine + exception.Message, MessageKind.Error);
        }
    }

    /// <summary>
    /// A preview handler on the list fires for any element inside a field row before that element
    /// takes focus.
    /// </summary>
    private void OnFieldListPreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is not DependencyObject focus)
        {
            return;
        }

        // Editing a field makes it the selected one, so the three editors below always
        // describe the field being edited.
        if (ItemsControl.ContainerFromElement(FieldList, focus) is ListBoxItem container)
        {
            // Focus that lands on the list itself, outside any row, finds no container and leaves
            // the selection alone.
            container.IsSelected = true;
        }

        // The insert button targets whichever template box the writer last touched.
        if (focus is TextBox box && box.Tag as string is "Template")
        {
            _lastTemplateBox = box;
        }
    }

    private void OnInsertToken(object sender, RoutedEventArgs e)
    {
        var token = ViewModel.SelectedToken;
        var text = ViewModel.TokenText;
        // Nothing happens when no token is selected or its text is empty.
        if (token is null || text.Length == 0)
        {
            return;
        }

        var load = ViewModel.LoadFile;
        var last = _lastTemplateBox;
        // The remembered box is used only while it is visible and its row is the selected field;
        // otherwise the token is appended.
        if (last is not null && last.IsVisible && last.DataContext is LoadFileFieldViewModel owner && owner == load.SelectedField)
        {
            // Assigning SelectedText replaces any selected text, or inserts at the caret when
            // nothing is selected. The caret then moves to SelectionStart plus SelectionLength:
            // for a start of 3 and a length of 5 it ends at 8, so a second insert follows the
            // first.
            last.SelectedText = text;
            last.CaretIndex = last.SelectionStart + last.SelectionLength;
            last.Focus();
            return;
        }

        // No template box of the selected field in view — append the token instead.
        load.AppendToken(text, token.Name);
    }
}

/// <summary>
/// All display strings are computed once in the constructor, so a row never changes after it is
/// built. A null summary throws.
/// </summary>
public sealed class ProjectInfoSourceRow
{
    public ProjectInfoSourceRow(Core.Editing.SourceSummary source)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));

        PagesText = Core.Editing.ProjectSummary.Number(source.PageCount) + " pp";
        CustodianText = source.Custodian is { } c ? "Custodian: " + c : "No custodian";
        // Only Unavailable and Incomplete get a tag; every other availability shows an empty
        // string.
        ProblemTag = source.Availability switch
        {
            Core.Editing.SourceAvailability.Unavailable => "UNAVAILABLE",
            Core.Editing.SourceAvailability.Incomplete => "INCOMPLETE",
            _ => "",
        };

        // The tooltip carries the full path, followed by the problem when there is one.
        ToolTip = source.ProblemText is { } problem ? source.Path + "\n" + problem + "." : source.Path;
    }

    public Core.Editing.SourceSummary Source { get; }
    public string Name => Source.FileName;
    public string Path => Source.Path;
    public string PagesText { get; }
    public string CustodianText { get; }
    public string ProblemTag { get; }
    public string ToolTip { get; }

    // Spoken form of the row: name, pages, custodian and any problem.
    public override string ToString() =>
        Name
        + ", " + Core.Editing.ProjectSummary.Pages(Source.PageCount)
        + (Source.Custodian is { } custodian ? ", custodian " + custodian : "")
        + (Source.ProblemText is { } problem ? ", " + problem : "");
}

/// <summary>
/// Every property reads straight from the wrapped summary; nothing is cached.
/// </summary>
public sealed class ProjectInfoNumberingRow
{
    public ProjectInfoNumberingRow(Core.Editing.NumberingSetSummary set)
    {
        Set = set ?? throw new ArgumentNullException(nameof(set));
    }

    public Core.Editing.NumberingSetSummary Set { get; }
    public string Name => Set.Name;
    public bool IsPrimary => Set.IsPrimary;
    public string LevelText => Set.LevelText + " numbering";
    public string RangeText => Set.RangeText;
    /// <summary>
    /// True only for the Failed range state.
    /// </summary>
    public bool IsFailed => Set.State == Core.Numbering.NumberingRangeState.Failed;

    /// <summary>
    /// For a primary set named "A", this gives "A, primary set, range".
    /// </summary>
    public string AccessibleName => Name + (IsPrimary ? ", primary set" : "") + ", range";
}

/// <summary>
/// Keeps the factory and calls it once at construction and again on each Refresh. Every property
/// reads from the current summary, so values change only through Refresh.
/// </summary>
public sealed class ProjectInfoViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly Func<Core.Editing.ProjectSummary> _build;
    private Core.Editing.ProjectSummary _summary;
    private IReadOnlyList<ProjectInfoNumberingRow> _numberingSets;
    private IReadOnlyList<ProjectInfoSourceRow> _sources;

    public ProjectInfoViewModel(Func<Core.Editing.ProjectSummary> build)
    {
        _build = build ?? throw new ArgumentNullException(nameof(build));
        // Built immediately so the rows exist before any binding reads them.
        _summary = build();
        (_numberingSets, _sources) = Rows(_summary);
    }

    public Core.Editing.ProjectSummary Summary => _summary;

    public string Title => _summary.DisplayName;
    public string FileText => _summary.FileText;
    /// <summary>
    /// A null FilePath means the project has never been saved to a file.
    /// </summary>
    public bool IsSaved => _summary.FilePath is not null;
    public string SaveStateText => _summary.SaveStateText;
    public bool HasUnsavedChanges => _summary.HasUnsavedChanges;

    public string PagesText => Core.Editing.ProjectSummary.Number(_summary.PageCount);
    public string ProducedText => Core.Editing.ProjectSummary.Number(_summary.ProducedPageCount);
    public string DocumentsText => Core.Editing.ProjectSummary.Number(_summary.DocumentCount);
    public string FamiliesText => Core.Editing.ProjectSummary.Number(_summary.FamilyCount);
    public string AttachmentsText => Core.Editing.ProjectSummary.Number(_summary.AttachmentCount);
    public string ExcludedText => Core.Editing.ProjectSummary.Number(_summary.ExcludedPageCount);
    public string FlaggedText => Core.Editing.ProjectSummary.Number(_summary.FlaggedPageCount);
    public string ReviewText => _summary.ReviewText;
    public bool IsReviewComplete => _summary.IsReviewComplete;

    public IReadOnlyList<ProjectInfoNumberingRow> NumberingSets => _numberingSets;

    /// <summary>
    /// A null folder is shown as "Not set".
    /// </summary>
    public string OutputFolderText => _summary.OutputFolder ?? "Not set";
    public bool IsOutputFolderSet => _summary.IsOutputFolderSet;
    public string VolumeText => _summary.VolumeName ?? "Not set";
    public bool IsVolumeSet => _summary.IsVolumeSet;
    /// <summary>
    /// True when no output folder is set, or when names aren't split and no volume is set. With a
    /// folder set, IsSplitName false and no volume, the result is true.
    /// </summary>
    public bool NeedsOutputSettings =>
        !_summary.IsOutputFolderSet || (!_summary.IsSplitName && !_summary.IsVolumeSet);
    public bool IsSplitName => _summary.IsSplitName;
    public string UnnamedText => Core.Editing.ProjectSummary.Number(_summary.UnnamedDocumentCount);
    public bool HasUnnamed => _summary.UnnamedDocumentCount > 0;
    public string RenamedText => Core.Editing.ProjectSummary.Number(_summary.RenamedDocumentCount);
    public string NamesText => _summary.NamesText;
    public string FoldersText => _summary.FoldersText;
    public string OutputsText => _summary.OutputsText;
    public string TextFilesText => _summary.TextFilesText;
    public string OutputFixText => _summary.OutputFixText ?? "";

    public IReadOnlyList<ProjectInfoSourceRow> Sources => _sources;
    public bool HasSources => _sources.Count > 0;
    /// <summary>
    /// The Ctrl+C hint is added only when there are sources to select.
    /// </summary>
    public string SourcesHint => HasSources
        ? _summary.SourcesHeading + " · Ctrl+C copies the selected file's path"
        : _summary.SourcesHeading;

    public string CopyText => _summary.ToText();

    // Rebuilds the summary and its rows, then notifies a change of every property.
    public void Refresh()
    {
        _summary = _build();
        (_numberingSets, _sources) = Rows(_summary);
        // An empty property name tells WPF that every property changed, so all bindings, including
        // the two row lists, are read again.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// The collection expressions build the lists at once, in summary order, and those rows stay
    /// fixed until the next Refresh.
    /// </summary>
    private static (IReadOnlyList<ProjectInfoNumberingRow> Sets, IReadOnlyList<ProjectInfoSourceRow> Sources)
        Rows(Core.Editing.ProjectSummary summary) => (
        [.. summary.NumberingSets.Select(s => new ProjectInfoNumberingRow(s))],
        [.. summary.Sources.Select(s => new ProjectInfoSourceRow(s))]);
}
