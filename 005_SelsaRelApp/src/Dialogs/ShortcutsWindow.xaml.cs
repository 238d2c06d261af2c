/*
 * Code-behind for the shortcuts dialog, wrapping a ShortcutsViewModel built over the given KeyMap.
 * Keys, clicks and buttons pick a row and one of its two slots. ChangeSelected opens a
 * ShortcutCaptureWindow, the view model plans the change, and Apply either shows why nothing
 * happens or asks for confirmation. Only after that does the view model mutate, Save write through
 * KeyMapStore, and ShowStatus announce the result. The list is rebuilt whenever the view model
 * reports VisibleRows changed, and the subscription is dropped and the view model disposed when
 * the window closes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using SelsaRel.App.Services;
using SelsaRel.Core.Commands;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// App-wide shortcuts, kept in <c>keymap.json</c>. Every change takes effect and is saved
/// the moment it's made.
/// </summary>
public partial class ShortcutsWindow : Window
{
    private readonly ShortcutsViewModel _viewModel;

    public ShortcutsWindow(KeyMap keyMap)
    {
        InitializeComponent();
        _viewModel = new ShortcutsViewModel(keyMap);
        DataContext = _viewModel;
        // Fills the list once before subscribing, so the first fill does not depend on a
        // property-change event.
        ShowRows();
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Unsubscribing on close means the view model's event no longer references this window
        // after it is gone.
        Closed += (_, _) =>
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.Dispose();
        };
        DialogHost.FocusOnLoad(this, SearchInput);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShortcutsViewModel.VisibleRows))
            ShowRows();
        // A selection made from code, such as arrow keys in the search box, would otherwise land
        // on a row scrolled out of sight.
        if (e.PropertyName == nameof(ShortcutsViewModel.SelectedRow) && _viewModel.SelectedRow is { } row)
            CommandList.ScrollIntoView(row);
    }

    /// <summary>
    /// Refills the list from the filtered rows, grouped by category, and reselects whatever
    /// was selected if it is still shown.
    /// </summary>
    private void ShowRows()
    {
        // Held before the items source is replaced, so the same row can be selected again
        // afterwards.
        var selected = _viewModel.SelectedRow;
        // A fresh ListCollectionView over a snapshot of the filtered rows each time, so grouping
        // by Category always matches the current filter.
        var view = new ListCollectionView(_viewModel.VisibleRows.ToList());
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ShortcutRow.Category)));
        CommandList.ItemsSource = view;
        // A row the new filter hides is not reselected.
        if (selected is not null && _viewModel.VisibleRows.Contains(selected))
            _viewModel.SelectedRow = selected;
    }

    // --- Search box: arrows and paging move through the list, Enter changes the key ---

    private void OnSearchPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the preview so the search text box never sees these keys; any other key
        // returns unhandled and types into the search.
        switch (e.Key)
        {
            case Key.Down:     _viewModel.MoveSelection(1);  break;
            case Key.Up:       _viewModel.MoveSelection(-1); break;
            // Paging moves ten rows at a time.
            case Key.PageDown: _viewModel.MoveSelection(10);  break;
            case Key.PageUp:   _viewModel.MoveSelection(-10); break;
            case Key.Enter when Keyboard.Modifiers == ModifierKeys.None:
                ChangeSelected(_viewModel.SelectedSlot);
                break;
            // Shift+Enter always targets the second slot (1), whichever slot is selected.
            case Key.Enter when Keyboard.Modifiers == ModifierKeys.Shift:
                ChangeSelected(1);
                break;
            // Returning here skips setting Handled, so the key reaches the control.
            default:
                return;
        }
        e.Handled = true;
    }

    // --- List: Left/Right slots, Enter/Delete -------------------------------------------

    private void OnListPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers are read once; every case requires exactly none, except Shift+Enter.
        var modifiers = Keyboard.Modifiers;
        switch (e.Key)
        {
            case Key.Left when modifiers == ModifierKeys.None:           PickSlot(0); break;
            case Key.Right when modifiers == ModifierKeys.None:          PickSlot(1); break;
            case Key.Enter when modifiers == ModifierKeys.None:          ChangeSelected(_viewModel.SelectedSlot); break;
            case Key.Enter when modifiers == ModifierKeys.Shift:         ChangeSelected(1); break;
            // Delete clears the selected slot of the selected row, with the same planning and
            // confirmation as a change.
            case Key.Delete when modifiers == ModifierKeys.None:         ClearSelected(); break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Picking the slot you're already on is supposed to work--not just changing to the
    /// other one--so the announcement repeats whether or not the selection moved.
    /// </summary>
    private void PickSlot(int slot)
    {
        _viewModel.SelectedSlot = slot;
        ShowStatus(_viewModel.SelectedSlotAnnouncement);
    }

    // --- Mouse -------------------------------------------------------------------------

    private void OnListPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Runs in the preview, before the list handles the click; a click outside both key cells
        // leaves the slot as it was.
        if (SlotAt(e.OriginalSource) is { } slot)
            _viewModel.SelectedSlot = slot;
    }

    private void OnListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double clicks that land outside any row, such as on a group header or the scroll bar,
        // are ignored.
        if (e.OriginalSource is not DependencyObject source
            || ItemsControl.ContainerFromElement(CommandList, source) is not ListBoxItem)
            return;
        e.Handled = true;
        // The clicked cell decides the slot; elsewhere in the row the current slot is used.
        ChangeSelected(SlotAt(source) ?? _viewModel.SelectedSlot);
    }

    /// <summary>Which of a row's two cells a click landed on, walking up from the click.</summary>
    private int? SlotAt(object? source)
    {
        var element = source as DependencyObject;
        // The walk stops at the row's ListBoxItem, so it never reaches cells outside the clicked
        // row.
        while (element is not null and not ListBoxItem)
        {
            if (element is FrameworkElement { Name: "KeyCell" }) return 0;
            if (element is FrameworkElement { Name: "SecondKeyCell" }) return 1;
            // VisualTreeHelper.GetParent throws for elements that are neither Visual nor Visual3D,
            // such as a Run in text, so those climb through the logical tree instead.
            element = element is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }
        return null;
    }

    // --- Buttons -----------------------------------------------------------------------

    private void OnChange(object sender, RoutedEventArgs e)
        => ChangeSelected(_viewModel.SelectedSlot);

    private void ChangeSelected(int slot)
    {
        if (_viewModel.SelectedRow is not { } row)
            return;
        // The view model decides which slot is actually edited; the capture window is told whether
        // that is the second one and shows the chords currently at that slot and the next.
        var target = _viewModel.TargetSlot(row.Command, slot);
        var capture = new ShortcutCaptureWindow(row.Name, target == 1,
            row.ChordAt(target)?.ToDisplayString(), row.ChordAt(target + 1)?.ToDisplayString());
        // Only a capture the user confirms is planned; the plan is given the requested slot, not
        // the target, together with the captured chord.
        if (DialogHost.ShowModal(capture, this, false))
            Apply(_viewModel.PlanKeyChange(row.Command, slot, capture.Chord));
    }

    private void ClearSelected()
    {
        // A null chord plans clearing the slot.
        if (_viewModel.SelectedRow is { } row)
            Apply(_viewModel.PlanKeyChange(row.Command, _viewModel.SelectedSlot, null));
    }

    /// <summary>
    /// The one place a change turns into something saved: a plan comes back either already
    /// stopped--the key is what it already is--or asking because someone has it, and the
    /// answer is decided before anything is mutated, so cancelling is safe.
    /// </summary>
    private void Apply(KeyChange change)
    {
        if (change.Unchanged is { } reason)
        {
            ShowStatus(reason);
            return;
        }
        if (change.Question is { } question
            && !DialogHost.Confirm(this, "Shortcut in use", question, "_Reassign", "Cancel",
                MessageKind.Question, false))
            return;
        // ApplyKeyChange returns the sentence describing what changed, which Save completes with
        // the save result.
        Save(_viewModel.ApplyKeyChange(change));
        KeepInView(change.Command);
    }

    private void OnResetRow(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedRow is not { } row)
            return;
        // Same stop-or-ask flow as Apply, but the reset has its own plan and ApplyReset.
        var plan = _viewModel.PlanReset(row.Command);
        if (plan.Unchanged is { } reason)
        {
            ShowStatus(reason);
            return;
        }
        if (plan.Question is { } question
            && !DialogHost.Confirm(this, "Shortcut in use", question, "_Reset", "Cancel",
                MessageKind.Question, false))
            return;
        Save(_viewModel.ApplyReset(row.Command));
        KeepInView(row.Command);
    }

    /// <summary>
    /// Resetting one command's keys clears its "changed" mark, and if that's the filter
    /// the command is in, the command is out of the list. Keep the changed command under
    /// the cursor when it is still shown, then bring the focus back to the selected row.
    /// </summary>
    private void KeepInView(CommandId command)
    {
        // If the command dropped out of the filtered rows, the previous selection stays.
        _viewModel.SelectedRow = _viewModel.VisibleRows.FirstOrDefault(r => r.Command == command)
            ?? _viewModel.SelectedRow;
        // Deferred at Input priority, which runs after layout, so the rebuilt list has generated
        // its containers before FocusSelectedRow looks one up.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, FocusSelectedRow);
    }

    private void OnReset(object sender, RoutedEventArgs e)
    {
        // Already at defaults: no confirmation and no status.
        if (_viewModel.IsDefault)
            return;
        if (!DialogHost.Confirm(this, "Reset to defaults",
            "Give every command its default keys again? The keys you changed are lost.", "_Reset", "Cancel",
            MessageKind.Warning, true))
            return;
        _viewModel.ResetToDefaults();
        Save("Every command has its default keys again.");
    }

    /// <summary>
    /// Writes the key map and says whether it was saved. A change made here already takes
    /// effect either way; when the file can't be written the reason is shown.
    /// </summary>
    private void Save(string done)
    {
        // TrySave returns null on success, otherwise the failure text that is put in the alert.
        var failure = KeyMapStore.TrySave(_viewModel.KeyMap);
        if (failure == null)
            ShowStatus(done + " Saved.");
        else
        {
            // The status and the alert both say the change is live even though it was not written.
            ShowStatus(done + " It works now but couldn't be saved.");
            DialogHost.Alert(this, "Shortcuts not saved",
                "The change works until SelsaRel closes, but keymap.json couldn't be written, so it will "
                + "be gone next time." + Environment.NewLine + Environment.NewLine + failure,
                MessageKind.Warning);
        }
    }

    /// <summary>Shown in the dialog and announced by screen readers.</summary>
    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        // Raising LiveRegionChanged makes screen readers read the new text; the peer can be null,
        // and then nothing is announced.
        UIElementAutomationPeer.CreatePeerForElement(StatusText)
            ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>Back onto the selected row, unless the search box kept the focus.</summary>
    private void FocusSelectedRow()
    {
        if (_viewModel.SelectedRow is not { } row)
            return;
        CommandList.ScrollIntoView(row);
        // When the search box has focus, the row is only scrolled into view so typing is not
        // interrupted.
        if (SearchInput.IsKeyboardFocusWithin)
            return;
        if (CommandList.ItemContainerGenerator.ContainerFromItem(row) is ListBoxItem container)
            container.Focus();
    }

    // --- Advanced ----------------------------------------------------------------------

    private void OnOpenFile(object sender, RoutedEventArgs e)
    {
        string path;
        try
        {
            // A failure to create the file is reported as an error and nothing is opened.
            path = KeyMapStore.PrepareForEditing(_viewModel.KeyMap);
        }
        catch (Exception ex)
        {
            DialogHost.Alert(this, "Can't open the key map",
                "The key map file couldn't be created." + Environment.NewLine + Environment.NewLine + ex.Message,
                MessageKind.Error);
            return;
        }
        try
        {
            OpenInEditor(path);
            ShowStatus($"Opened {path}. Edits made there apply the next time SelsaRel starts; a change made here "
                + "before then rewrites the file.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            DialogHost.Alert(this, "Can't open the key map",
                "Open this file in a text editor to change shortcuts:" + Environment.NewLine + path
                + Environment.NewLine + Environment.NewLine + ex.Message,
                MessageKind.Error);
        }
    }

    /// <summary>
    /// The file's own editor if it has one, otherwise Notepad.
    /// </summary>
    private static void OpenInEditor(string path)
    {
        try
        {
            // Shell execute lets the shell choose the program registered for the file.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Notepad gets the path in quotes so spaces survive; if this launch also fails, the
            // exception reaches OnOpenFile.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + path + "\"")
            {
                UseShellExecute = true,
            });
        }
    }
}
