/*
 * The primary window. The constructor takes the view model as its DataContext, attaches a key
 * router to the window, points the view model's dialogs at the window the user works in, and
 * builds the dock manager over the one page viewer and the dock grid's named parts. Loaded docks
 * the viewer; ContentRendered reopens a saved floating viewer once the window is on screen and
 * puts the keyboard on the start screen's first action. The documents grid and the document map
 * follow the current page through SelectionSyncRequested, and a user's choice in them navigates.
 * Closing runs the view model's discard prompt, which can refuse the close; an accepted close
 * prepares the view model for exit, lets the dock manager record the floating viewer and saves
 * the settings.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SelsaRel.App.Services;
using SelsaRel.App.ViewModels;
using SelsaRel.App.Views;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Layout;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;
        private readonly KeyRouter _keyRouter;
        private readonly PageViewerControl _viewer = new();
        private readonly DockManager _dock;
        private readonly GridColumnVisibility _documentColumns;
        /// <summary>
        /// True only while SyncDocumentSelection sets the grid's selection, so that change does not
        /// navigate back.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Set once the discard prompt has accepted the close, so the Close that follows passes.
        /// </summary>
        private bool _closeConfirmed;

        public MainWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = viewModel;
            _keyRouter = new KeyRouter(viewModel) { UnboundChordHandler = OnUnboundChord };
            _keyRouter.Attach(this);
            viewModel.OwnerProvider = ActiveWindow;
            _viewer.Initialize(viewModel);
            _dock = new DockManager(this, _viewer, viewModel, _keyRouter, new DockLayout(
                DockGrid, LeftHost, RightHost, LeftColumn, LeftSplitterColumn, RightSplitterColumn, RightColumn,
                LeftSplitter, RightSplitter));
            _documentColumns = new GridColumnVisibility(DocumentsTable, WorkspaceGrid.Documents);
            _documentColumns.Attach(viewModel.Settings);
            viewModel.ViewCommandRequested += OnViewCommand;
            viewModel.UpdateToastRequested += OnUpdateToastRequested;
            viewModel.SelectionSyncRequested += (_, _) => SyncDocumentSelection();
            // A new project brings a new map, which has not been told the width it packs into yet.
            viewModel.ProjectReplaced += (_, _) => SetMapWidth(MapList.ActualWidth);
            DocumentsTable.IsVisibleChanged += (_, _) => SyncDocumentSelection();
            // The viewer needs a host before anything can show it; a saved floating window opens
            // only once this window is on screen.
            Loaded += (_, _) => _dock.Initialize();
            ContentRendered += (_, _) =>
            {
                _dock.RestoreFloating();
                StartScreenView.FocusPrimaryAction();
            };
            // A switch to the pages list puts the keyboard on the current page's row.
            viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.CurrentList) && viewModel.IsPagesView)
                {
                    Dispatcher.InvokeAsync(() => PagesList.FocusCurrentRow(), DispatcherPriority.Loaded);
                }
            };
            Closing += OnClosing;
        }

        /// <summary>Key-map chords this window can never receive, for the start-up report.</summary>
        public IReadOnlyList<string> UnreachableChords => _keyRouter.UnreachableChords;

        /// <summary>The floating viewer while the user works in it, otherwise this window.</summary>
        private Window ActiveWindow() =>
            OwnedWindows.OfType<FloatingViewerWindow>().FirstOrDefault(window => window.IsActive) ?? (Window)this;

        /// <summary>F6 takes the keyboard into the settings bar, and back out of it.</summary>
        private bool OnUnboundChord(Window? window, KeyChord chord)
        {
            if (window != this || chord.Key != "F6" || chord.Modifiers != KeyModifiers.None)
            {
                return false;
            }

            if (SettingsBarView.IsKeyboardFocusWithin)
            {
                SettingsBarView.ExitKeyboardMode();
                return true;
            }

            return SettingsBarView.EnterKeyboardMode();
        }

        private void OnViewCommand(object? sender, CommandId command)
        {
            switch (command)
            {
                case CommandId.DockViewerLeft: _dock.Show(ViewerDockMode.Left); break;
                case CommandId.DockViewerRight: _dock.Show(ViewerDockMode.Right); break;
                case CommandId.FloatViewer: _dock.Show(ViewerDockMode.Floating); break;
                case CommandId.CycleViewerDock: _dock.Cycle(); break;
            }
        }

        // ---- Closing ----------------------------------------------------------------------------

        /// <summary>
        /// Unsaved work is asked about first; a No or a Cancel there keeps the window open. The prompt
        /// is awaited only when it really waits (a running auto-save, a save), and the window then
        /// closes again once it has answered.
        /// </summary>
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // Windows ending the session or a restart to update has settled the unsaved work already.
            if (_closeConfirmed || _viewModel.IsSessionEnding || _viewModel.IsRestartingToUpdate)
            {
                PrepareForExit();
                return;
            }

            Task<bool> confirm = _viewModel.ConfirmDiscardChangesAsync();
            if (!confirm.IsCompleted)
            {
                e.Cancel = true;
                CloseWhenConfirmed(confirm);
                return;
            }

            if (!confirm.Result)
            {
                e.Cancel = true;
                _viewModel.CancelRestartToUpdate();
                return;
            }

            PrepareForExit();
        }

        private async void CloseWhenConfirmed(Task<bool> confirm)
        {
            bool close;
            try
            {
                close = await confirm;
            }
            catch (Exception ex)
            {
                AppLog.Error("Asking about unsaved changes failed", ex);
                close = false;
            }

            if (!close)
            {
                _viewModel.CancelRestartToUpdate();
                return;
            }

            _closeConfirmed = true;
            Close();
        }

        private void PrepareForExit()
        {
            _viewModel.PrepareForExit();
            _dock.Shutdown();
            _viewModel.SaveSettings();
        }

        // ---- Files, menus and the toast --------------------------------------------------------

        private void OnDragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            // Opened after the drop has returned, so a prompt doesn't hold up the program the files
            // came from.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
            {
                Dispatcher.InvokeAsync(() => _viewModel.OpenDroppedPaths(paths));
            }
        }

        private void OnRecentProjectClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is FrameworkElement { DataContext: RecentProjectItem item })
            {
                _viewModel.OpenDroppedPaths([item.Path]);
            }
        }

        private void OnRestartToUpdate(object sender, RoutedEventArgs e) => _viewModel.RestartToUpdate();

        private void OnUpdateToastRequested(object? sender, EventArgs e)
        {
            UpdateToast.Visibility = Visibility.Visible;
            Dispatcher.InvokeAsync(_viewModel.UpdateToastSeen, DispatcherPriority.Render);
        }

        private void OnCloseToast(object sender, RoutedEventArgs e) => UpdateToast.Visibility = Visibility.Collapsed;

        // ---- The documents grid and the document map --------------------------------------------

        private void OnDocumentRowLoading(object? sender, DataGridRowEventArgs e) =>
            (e.Row.Item as IRealizable)?.OnRealized();

        private void OnDocumentRowUnloading(object? sender, DataGridRowEventArgs e) =>
            (e.Row.Item as IRealizable)?.OnUnrealized();

        private void OnDocumentSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncing || e.OriginalSource != DocumentsTable)
            {
                return;
            }

            if (DocumentsTable.SelectedItem is DocumentRowViewModel { FirstPage: >= 0 } row
                && row.DocumentIndex != _viewModel.CurrentDocument)
            {
                _viewModel.NavigateTo(row.FirstPage);
            }
        }

        /// <summary>Mirrors the current document into the documents grid and the map.</summary>
        private void SyncDocumentSelection()
        {
            int document = _viewModel.CurrentDocument;
            _viewModel.Map.SyncCurrent(document);
            if (!DocumentsTable.IsVisible)
            {
                return;
            }

            bool valid = document >= 0 && document < DocumentsTable.Items.Count;
            _syncing = true;
            try
            {
                DocumentsTable.SelectedIndex = valid ? document : -1;
            }
            finally
            {
                _syncing = false;
            }

            if (valid)
            {
                DocumentsTable.ScrollIntoView(DocumentsTable.Items[document]);
            }
        }

        private void OnMapSizeChanged(object sender, SizeChangedEventArgs e) => SetMapWidth(e.NewSize.Width);

        /// <summary>The rows pack into the list's width less its vertical scroll bar.</summary>
        private void SetMapWidth(double width)
        {
            if (width > 0)
            {
                _viewModel.Map.SetViewportWidth(Math.Max(0, width - SystemParameters.VerticalScrollBarWidth));
            }
        }

        private void OnMapScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Rows scroll by pixel, so the centre row is the middle of the viewport over the row height.
            var map = _viewModel.Map;
            map.OnScrolled((e.VerticalOffset + e.ViewportHeight / 2) / map.RowHeight);
        }

        private void OnMapTileClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: DocumentMapTileViewModel tile })
            {
                _viewModel.Map.GoTo(tile.FirstPage);
            }
        }
    }
}
