/*
 * Holds the bindable state of the main screen: which list is shown, tab counts and statuses, map
 * mode, busy progress, undo and redo headers, review state and status-bar readouts. Almost every
 * property has a private setter, so bound views only read it and code inside the class writes it.
 * The three view flags are the exception: they write back to CurrentList. Changing CurrentList
 * raises change notices for all three view flags, and changing MapDensity does the same for its
 * two mode flags, so bound controls stay in step. Key hints and tooltips are rebuilt from KeyMap
 * on every read.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.ViewModels;

/// <summary>
/// The whole configurator and viewer screen as a view model.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Which list the right hand viewer shows. The lists share the whole command surface.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDocumentsView))]
    [NotifyPropertyChangedFor(nameof(IsPagesView))]
    [NotifyPropertyChangedFor(nameof(IsMapView))]
    public partial ListViewKind CurrentList { get; set; }

    /// <summary>
    /// The three view flags behave like radio buttons: reading one compares against CurrentList,
    /// and setting one to true switches CurrentList, whose generated notices then refresh all three
    /// flags.
    /// </summary>
    public bool IsDocumentsView
    {
        get => CurrentList == ListViewKind.Documents;
        set
        {
            // Setting false is ignored, so a control clearing itself when another is checked never
            // moves CurrentList away from the list just chosen.
            if (value)
            {
                CurrentList = ListViewKind.Documents;
            }
        }
    }

    /// <summary>
    /// Follows the same true-only pattern as IsDocumentsView, for the Pages list.
    /// </summary>
    public bool IsPagesView
    {
        get => CurrentList == ListViewKind.Pages;
        set
        {
            if (value)
            {
                CurrentList = ListViewKind.Pages;
            }
        }
    }

    /// <summary>
    /// Follows the same true-only pattern, for the map list.
    /// </summary>
    public bool IsMapView
    {
        get => CurrentList == ListViewKind.Map;
        set
        {
            if (value)
            {
                CurrentList = ListViewKind.Map;
            }
        }
    }

    /// <summary>The counts shown on the two tab headers.</summary>
    [ObservableProperty]
    public partial string? DocumentsTabCount { get; private set; }

    /// <summary>
    /// Set only from inside the class, like DocumentsTabCount.
    /// </summary>
    [ObservableProperty]
    public partial string? PagesTabCount { get; private set; }

    /// <summary>
    /// The status text of each tab.
    /// </summary>
    [ObservableProperty]
    public partial string? DocumentsTabStatus { get; private set; }

    [ObservableProperty]
    public partial string? PagesTabStatus { get; private set; }

    /// <summary>The families title text in the work area.</summary>
    [ObservableProperty]
    public partial string? FamiliesText { get; private set; }

    /// <summary>
    /// Which keys switch the list above, read from the key map rather than hard coded in the XAML.
    /// </summary>
    public string? ListTabsHint
    {
        get
        {
            // Capacity two, because at most one next-list hint and one previous-list hint are
            // added.
            List<string> hints = new(2);
            // A hint is added only when the key map has a chord for that command, so an unbound
            // command simply drops out of the text.
            if (KeyMap.ChordFor(CommandId.SwitchListView) is { } next)
            {
                hints.Add(next.ToDisplayString() + " next list");
            }

            if (KeyMap.ChordFor(CommandId.PreviousListView) is { } previous)
            {
                hints.Add(previous.ToDisplayString() + " previous list");
            }

            // With both chords bound, the hints are joined by a comma and space. With neither
            // bound, the text falls back to pointing at the View menu, so the tooltip still tells
            // the user how to switch.
            return hints.Count > 0 ? string.Join(", ", hints) : "View menu";
        }
    }

    /// <summary>The tab tooltips. <see cref="ListTabsHint"/> is in there so a remapped key shows in the screen tip too.</summary>
    public string DocumentsTabToolTip => "Documents · " + ListTabsHint;

    /// <summary>
    /// Computed on each read with no change notice of its own, so it shows the key map as it stands
    /// when the binding reads it.
    /// </summary>
    public string PagesTabToolTip => "Pages · " + ListTabsHint;

    public string MapTabToolTip => "Document map · " + ListTabsHint;

    /// <summary>
    /// Which map mode the map tab is in.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMapThumbnails))]
    [NotifyPropertyChangedFor(nameof(IsMapDiagram))]
    public partial MapDensity MapDensity { get; private set; }

    /// <summary>
    /// Derived from MapDensity; the notices declared on MapDensity keep both mode flags current.
    /// </summary>
    public bool IsMapThumbnails => MapDensity == MapDensity.Thumbnails;

    public bool IsMapDiagram => MapDensity == MapDensity.Diagram;

    /// <summary>The map's grid on or off.</summary>
    [ObservableProperty]
    public partial bool ShowMapGrid { get; private set; }

    /// <summary>
    /// Whether something is busy right now, and what.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBusy { get; private set; }

    /// <summary>
    /// Paired with IsBusy to say what the busy work is.
    /// </summary>
    [ObservableProperty]
    public partial string? BusyText { get; private set; }

    /// <summary>
    /// Tells the view whether the current busy work offers cancelling.
    /// </summary>
    [ObservableProperty]
    public partial bool CanCancelBusy { get; private set; }

    /// <summary>The undo step named in the Edit menu.</summary>
    [ObservableProperty]
    public partial string? UndoHeader { get; private set; }

    [ObservableProperty]
    public partial string? RedoHeader { get; private set; }

    /// <summary>The standing review note as blocks.</summary>
    [ObservableProperty]
    public partial ReviewBlock[]? ReviewBlocks { get; private set; }

    /// <summary>The standing review note as plain text.</summary>
    [ObservableProperty]
    public partial string? ReviewText { get; private set; }

    /// <summary>
    /// Whether the document's review is complete.
    /// </summary>
    [ObservableProperty]
    public partial bool IsReviewComplete { get; private set; }

    /// <summary>The page readout in the status bar.</summary>
    [ObservableProperty]
    public partial string? StatusPage { get; private set; }

    /// <summary>The current page number by itself.</summary>
    [ObservableProperty]
    public partial string? StatusPageId { get; private set; }

    /// <summary>The document readout in the status bar.</summary>
    [ObservableProperty]
    public partial string? StatusDocument { get; private set; }

    [ObservableProperty]
    public partial string? StatusSource { get; private set; }

    [ObservableProperty]
    public partial string? StatusDirty { get; private set; }

    /// <summary>The warning note in the status bar, <see langword="null"/> without one.</summary>
    [ObservableProperty]
    public partial string? StatusWarningNote { get; private set; }

    /// <summary>
    /// The tooltip of the warning sign in the status bar.
    /// </summary>
    [ObservableProperty]
    public partial string? StatusWarningDetail { get; private set; }

    [ObservableProperty]
    public partial string? StatusRender { get; private set; }

    [ObservableProperty]
    public partial string? StatusMessage { get; private set; }

    [ObservableProperty]
    public partial string? StatusMessageDetail { get; private set; }

    [ObservableProperty]
    public partial string? StatusOcr { get; private set; }

    /// <summary>
    /// Holds the longer text-recognition detail that goes with StatusOcr.
    /// </summary>
    [ObservableProperty]
    public partial string? StatusOcrDetail { get; private set; }

    /// <summary>
    /// Whether text recognition ran into any recorded trouble for this document.
    /// </summary>
    [ObservableProperty]
    public partial bool StatusOcrHasFailures { get; private set; }

    /// <summary>
    /// The owner is resolved in order: the OwnerProvider result, then the application's main
    /// window. If neither gives a window, the getter throws instead of returning null.
    /// </summary>
    private Window Owner => OwnerProvider?.Invoke()
        ?? Application.Current.MainWindow
        ?? throw new InvalidOperationException("There is no window to own the dialog.");

    /// <summary>
    /// Calls the two-argument overload with the fixed label "the app" as its second argument.
    /// </summary>
    public void Execute(CommandId command) => Execute(command, "the app");
}
