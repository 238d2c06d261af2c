/*
 * Hosts the update view model: it binds it as DataContext, renders the release notes from code and
 * renders them again on NotesChanged, and closes itself on CloseRequested. On Closed it unhooks
 * all three handlers and calls Detach, so no later service change reaches the view model. When the
 * Download and Restart buttons swap, it moves keyboard focus to the notes if the focused element
 * has disappeared. It also raises live-region automation events so screen readers announce new
 * status and error text.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SelsaRel.App.Dialogs
{
    public partial class UpdateAvailableWindow : Window
    {
        private readonly UpdateAvailableViewModel _viewModel;

        public UpdateAvailableWindow(UpdateAvailableViewModel viewModel)
        {
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();
            DataContext = viewModel;
            // Renders the notes held at construction, before NotesChanged is subscribed.
            RenderNotes();

            viewModel.NotesChanged += OnNotesChanged;
            viewModel.CloseRequested += OnCloseRequested;
            viewModel.PropertyChanged += OnViewModelChanged;
            Closed += (_, _) =>
            {
                viewModel.NotesChanged -= OnNotesChanged;
                viewModel.CloseRequested -= OnCloseRequested;
                viewModel.PropertyChanged -= OnViewModelChanged;
                viewModel.Detach();
            };

            DialogHost.FocusOnLoad(this, NotesScroller);
        }

        // the dialog's buttons swap mid-session; KeepKeyboardFocus checks whether
        // the focused element is gone and puts the focus back on the notes
        private void KeepKeyboardFocus()
        {
            // Input priority is below DataBind and Render, so the check runs after the visibility
            // bindings have taken effect.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // Focus is moved only while this window is the active one.
                if (!IsActive) return;
                // Focus stays where it is if the focused element is still visible and inside this
                // window.
                if (Keyboard.FocusedElement is UIElement focused && focused.IsVisible && IsAncestorOf(focused)) return;

                NotesScroller.Focus();
            }));
        }

        // the notes are rendered from code, outside the bindings:
        private void RenderNotes()
        {
            // Clears first, so a new render replaces the old notes instead of adding to them.
            NotesPanel.Children.Clear();
            ReleaseNotesRenderer.Fill(NotesPanel, _viewModel.NotesMarkdown, this,
                "This update came without release notes.");
        }

        private void OnNotesChanged(object sender, EventArgs e) => RenderNotes();

        private void OnCloseRequested(object sender, EventArgs e)
        {
            // A request that arrives before the window has loaded is ignored.
            if (IsLoaded)
                Close();
        }

        private void OnViewModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // These two flags show or hide the Download and Restart buttons, which can take the
            // focused button away.
            if (e.PropertyName is nameof(UpdateAvailableViewModel.CanDownload)
                               or nameof(UpdateAvailableViewModel.CanRestart))
                KeepKeyboardFocus();

            // When no automation client listens, the announcements are skipped.
            if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
                return;

            // Status changes are not announced while the progress bar shows, and empty status text
            // is never announced.
            if (e.PropertyName == nameof(UpdateAvailableViewModel.Status)
                && !_viewModel.ShowsProgress && _viewModel.Status.Length > 0)
            {
                UIElementAutomationPeer.CreatePeerForElement(StatusLine)?
                    .RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }
            else if (e.PropertyName == nameof(UpdateAvailableViewModel.Error) && _viewModel.Error.Length > 0)
            {
                // Only a non-empty error is announced.
                UIElementAutomationPeer.CreatePeerForElement(ErrorLine)?
                    .RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }
        }
    }
}
