/*
 * Hosts the review list and the page preview, and hands back the user's choices and the size to
 * remember. On SourceInitialized the window sizes itself from the owner's monitor and the
 * remembered size, and on Closing it records its size again. Every change of the selected row goes
 * through OnViewModelPropertyChanged to ShowPreview. ShowPreview cancels the previous render,
 * waits briefly and asks the injected renderer for the page. Keyboard handling works alongside
 * ListBox selection: focus entering a row selects it, and arrow moves change the view model's
 * selection first, then focus the new container once layout has created it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SelsaRel.App.Services;
using SelsaRel.Core.Editing;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// Reviews imported bookmarks to choose document boundaries, with the selected bookmark's page previewed
/// beside the list.
/// </summary>
public partial class BookmarkReviewWindow : Window
{
    /// <summary>
    /// Each selection change restarts this wait, so arrowing quickly through rows renders only the
    /// row the user stops on.
    /// </summary>
    private static readonly TimeSpan PreviewDelay = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// Called with the bookmark's SourceId, its zero-based page index and a token; a null image
    /// means the page can't be shown.
    /// </summary>
    private readonly Func<int, int, System.Threading.CancellationToken, Task<ImageSource>> _renderPage;
    /// <summary>
    /// The default 0 × 0 fails IsUsable, so the window then opens at its share of the screen.
    /// </summary>
    private readonly System.Windows.Size _rememberedSize;
    /// <summary>
    /// Source for the newest preview; each ShowPreview cancels the one before it.
    /// </summary>
    private CancellationTokenSource _preview;

    public BookmarkReviewWindow(BookmarkReviewViewModel viewModel, Func<int, int, System.Threading.CancellationToken, Task<ImageSource>> renderPage, System.Windows.Size rememberedSize = default)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        _renderPage = renderPage;
        _rememberedSize = rememberedSize;

        // Owner's monitor, not the one this window would otherwise open on.
        SourceInitialized += (_, _) => PlaceOnOwnersMonitor();
        Closing += (_, _) => RememberSize();

        DialogHost.FocusOnLoad(this, BookmarkList);

        // Once loaded, focus the selected row's ListBoxItem container rather than the ListBox itself, and
        // preview its page.
        Loaded += (_, _) =>
        {
            // Input priority is below Loaded and Render, so this runs after the layout and render
            // work already queued.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, FocusSelectedRow);
            ShowPreview();
        };
        // Cancels a render still in flight so its result is never applied after closing.
        Closed += (_, _) => _preview?.Cancel();

        viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // Space ticks the selected row; Up and Down from a row's name box move to the next row's.
        BookmarkList.PreviewKeyDown += OnListPreviewKeyDown;

        // Keyboard focus landing inside a row selects that row.
        BookmarkList.GotKeyboardFocus += OnListGotKeyboardFocus;
    }

    public BookmarkReviewViewModel ViewModel { get; }

    /// <summary>Valid once the dialog returns <see cref="Window.DialogResult"/> == true.</summary>
    public IReadOnlyList<BookmarkChoice> Choices { get; private set; }

    /// <summary>The size to remember for next time, in device independent pixels. Null when no usable size was recorded on closing.</summary>
    public System.Windows.Size? LeftSize { get; private set; }

    /// <summary>
    /// <see cref="Window.SourceInitialized"/> is the earliest point the window's own monitor can be measured.
    /// </summary>
    private void PlaceOnOwnersMonitor()
    {
        // Falls back to the window's own monitor when there is no owner.
        MonitorInfo monitor = Owner is { } owner ? MonitorHelper.MonitorOf(owner) : MonitorHelper.MonitorOf(this);
        // Any missing or degenerate measurement leaves the XAML size and CenterOwner placement as
        // they are; !(Scale > 0) also rejects NaN.
        if (monitor is null || !(monitor.Scale > 0) || monitor.WorkArea.Width <= 0 || monitor.WorkArea.Height <= 0)
            return;

        // The work area is in pixels and WPF sizes are device independent.
        var (width, height) = BookmarkWindowSize.Choose(
            monitor.WorkArea.Width / monitor.Scale, monitor.WorkArea.Height / monitor.Scale, _rememberedSize.Width, _rememberedSize.Height);
        width = Math.Max(width, MinWidth);
        height = Math.Max(height, MinHeight);

        // Manual placement: centred in the monitor's work area, in device pixels.
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Example: a 2880 × 1620 work area at scale 1.5 is 1920 × 1080 here; with no remembered
        // size Choose gives 1344 × 918, set back as 2016 × 1377 device pixels.
        MonitorHelper.SetDeviceBounds(this, MonitorHelper.CenterIn(monitor.WorkArea, (int)Math.Round(width * monitor.Scale), (int)Math.Round(height * monitor.Scale)));
    }

    /// <summary>Records the size to remember. Skipped while maximised or minimised, or while it isn't a real size yet.</summary>
    private void RememberSize()
    {
        // LeftSize then stays null.
        if (WindowState != WindowState.Normal || !IsLoaded)
            return;

        // ActualWidth and ActualHeight are already device independent, the unit Choose takes the
        // saved size in.
        if (BookmarkWindowSize.IsUsable(ActualWidth) && BookmarkWindowSize.IsUsable(ActualHeight))
            LeftSize = new System.Windows.Size(Math.Round(ActualWidth), Math.Round(ActualHeight));
    }

    private void OnImport(object sender, RoutedEventArgs e)
    {
        // Commit the focused row name box before reading the choices.
        DialogHost.CommitFocusedTextBox();
        // The name binding updates only on LostFocus, and pressing Enter on the default button
        // leaves focus in the box, so without the commit a just-typed name would be missing from
        // these choices.
        Choices = ViewModel.ToChoices();
        // Setting DialogResult closes the dialog; Cancel leaves Choices null.
        DialogResult = true;
    }

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Selecting a section heading changes only SelectedItem, so the preview stays on the last
        // row.
        if (e.PropertyName == nameof(BookmarkReviewViewModel.SelectedRow))
            ShowPreview();
    }

    /// <summary>
    /// Space ticks the selected row unless a row's name box is being edited. While a name box is being
    /// edited, Up and Down move to the name box of the row before or after it.
    /// </summary>
    private void OnListPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Read in the tunnelling PreviewKeyDown, before the list or the box handles the key.
        var editingName = Keyboard.FocusedElement is TextBox;

        if (e.Key == Key.Space && !editingName && Keyboard.Modifiers == ModifierKeys.None)
        {
            ViewModel.ToggleSelected();
            // Handled, so the ListBox doesn't also act on Space.
            e.Handled = true;
        }
        else if (editingName && Keyboard.Modifiers == ModifierKeys.None && e.Key is Key.Up or Key.Down)
        {
            // Handled before moving, so neither the TextBox nor the ListBox also acts on the
            // arrow.
            e.Handled = true;
            MoveToRow(e.Key == Key.Down ? 1 : -1, intoNameBox: true);
        }
    }

    /// <summary>
    /// Keyboard focus landing on or inside a row's container selects that row.
    /// </summary>
    private void OnListGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is not DependencyObject focused)
            return;
        // Maps the focused checkbox, name box or item to its ListBoxItem; focus outside a row's
        // item ends here.
        if (ItemsControl.ContainerFromElement(BookmarkList, focused) is not ListBoxItem { DataContext: BookmarkReviewRow row })
            return;
        // Focus arriving on the row already selected doesn't set it again.
        if (ViewModel.SelectedItem != row)
            ViewModel.SelectedItem = row;
    }

    /// <summary>Moves the selection one row and focuses that row's container (or its name box, when it's an editable row and the move was arrow navigation).</summary>
    private void MoveToRow(int step, bool intoNameBox)
    {
        // Rows holds no section headings, so a step goes from one file's last row straight to the
        // next file's first.
        var rows = ViewModel.Rows;
        var selected = ViewModel.SelectedRow;
        if (selected is null)
            return;

        var index = IndexOf(rows, selected) + step;
        if (index < 0 || index >= rows.Count)
            return; // No row beyond either end.

        // Selecting through SelectedItem also updates SelectedRow and so the preview.
        ViewModel.SelectedItem = rows[index];
        BookmarkList.ScrollIntoView(rows[index]);
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // The new row's container may not exist until the list has been laid out.
            if (BookmarkList.ItemContainerGenerator.ContainerFromItem(rows[index]) is not ListBoxItem container)
                return;

            // Arrow navigation lands in the name box of that row when it can be edited.
            if (intoNameBox && FindChild<System.Windows.Controls.TextBox>(container) is { IsEnabled: true } box)
            {
                // Focusing the box raises GotKeyboardFocus, which finds this row already selected.
                box.Focus();
                box.SelectAll();
            }
            else
            {
                // A disabled name box, on a row that can't split, sends focus to the row itself.
                container.Focus();
            }
        });
    }

    /// <summary>
    /// Reference search; -1 when the row is absent, so in MoveToRow a step of 1 then lands on the
    /// first row.
    /// </summary>
    private static int IndexOf(IReadOnlyList<BookmarkReviewRow> rows, BookmarkReviewRow row)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            if (ReferenceEquals(rows[i], row))
                return i;
        }

        return -1;
    }

    /// <summary>Puts keyboard focus and highlight on the selected row's container, and scrolls it into view.</summary>
    private void FocusSelectedRow()
    {
        // Same scroll-then-queue order as MoveToRow, so the container exists before it is focused.
        if (ViewModel.SelectedRow is { } row)
        {
            BookmarkList.ScrollIntoView(row);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                if (BookmarkList.ItemContainerGenerator.ContainerFromItem(row) is ListBoxItem container)
                    container.Focus();
            });
        }
    }

    private async void ShowPreview()
    {
        // Cancelling first and clearing the pane means a slow earlier render never shows under a
        // newer selection.
        _preview?.Cancel();
        var row = ViewModel.SelectedRow;
        PreviewImage.Source = null;
        PreviewStatus.Text = "";
        if (row is null)
            return;

        // The token is held locally because _preview may be replaced by a newer call before this
        // one resumes.
        var source = _preview = new CancellationTokenSource();
        var token = source.Token;
        try
        {
            // Cancellation during the wait throws OperationCanceledException, so a superseded
            // selection never reaches the renderer.
            await Task.Delay(PreviewDelay, token);
            PreviewStatus.Text = "Rendering…";
            var image = await _renderPage(row.Bookmark.SourceId, row.Bookmark.SourcePageIndex, token);
            // The renderer may finish despite cancellation; its image is then dropped.
            if (token.IsCancellationRequested)
                return;
            PreviewImage.Source = image;
            PreviewStatus.Text = image is null ? "The page can't be shown." : "";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failure after cancellation belongs to a superseded preview and isn't reported.
            if (token.IsCancellationRequested)
                return;
            // The page number is shown one-based.
            AppLog.Warn($"Previewing page {row.Bookmark.SourcePageIndex + 1} of {row.Section.File.FileName} failed", ex);
            PreviewStatus.Text = "The page can't be shown.";
        }
    }

    private static T FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first, checking each child before its descendants; the first match wins, and null
        // comes back when there is none.
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                return typed;
            var found = FindChild<T>(child);
            if (found is not null)
                return found;
        }

        return null;
    }
}
