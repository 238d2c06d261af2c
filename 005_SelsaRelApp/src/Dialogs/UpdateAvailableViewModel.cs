/*
 * Turns the state of an IUpdateService into the text and flags that the update dialog binds to.
 * The constructor takes the current offer's notes, subscribes to the service's PropertyChanged and
 * runs Refresh once. After that, every change on the service runs Refresh again. Refresh
 * recomputes all display properties through UpdateText and, when the offer's version changes,
 * swaps in the new notes and raises NotesChanged. The commands forward to the service or to the
 * restart callback and raise CloseRequested so the view can close itself. Detach must be called
 * when the view goes away; it drops the subscription, and later service changes are then ignored.
 */
using System;
using System.Windows.Automation.Peers;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.Core;
using SelsaRel.App.Services;
using SelsaRel.Updates;

namespace SelsaRel.App.Dialogs
{
    // state machine for the "update available" dialog.
    public sealed partial class UpdateAvailableViewModel : ObservableObject
    {
        private readonly IUpdateService _updates;
        /// <summary>
        /// Returns whether the restart went ahead; the dialog closes only when it returns true.
        /// </summary>
        private readonly Func<bool> _restartNow;
        /// <summary>
        /// Makes Detach run only once and makes OnUpdatesChanged ignore any change that arrives
        /// after it.
        /// </summary>
        private bool _detached;

        public UpdateAvailableViewModel(IUpdateService updates, Func<bool> restartNow)
        {
            _updates = updates ?? throw new ArgumentNullException(nameof(updates));
            _restartNow = restartNow ?? throw new ArgumentNullException(nameof(restartNow));

            // The notes are taken before the first Refresh, so that run finds NotesVersion equal
            // to the offer's version and raises no NotesChanged; with no offer both stay null.
            NotesVersion = updates.Offer?.Version;
            NotesMarkdown = updates.Offer?.NotesMarkdown;

            updates.PropertyChanged += OnUpdatesChanged;
            // Runs after subscribing, so the dialog starts with every display property filled in.
            Refresh();
        }

        // the dialog closes
        public event EventHandler CloseRequested;

        // the service has a new offer, so its notes need remounting:
        public event EventHandler NotesChanged;

        // the notes of the update on offer, markdown as the server sent it
        // it can change while the dialog is open
        public string NotesMarkdown { get; private set; }

        // who those notes belong to
        // when it differs from the service's offer the service
        // has been offering another update since
        public string NotesVersion { get; private set; }

        // -------------------------------------------------------------- display

        [ObservableProperty] public partial string VersionLine { get; private set; } = "";
        [ObservableProperty] public partial string SizeLine { get; private set; } = "";
        [ObservableProperty] public partial string Status { get; private set; } = "";
        [ObservableProperty] public partial string Hint { get; private set; } = "";
        [ObservableProperty] public partial string Error { get; private set; } = "";
        [ObservableProperty] public partial string CloseText { get; private set; } = "_Later";
        [ObservableProperty] public partial string CloseName { get; private set; } = "";
        [ObservableProperty] public partial int Percent { get; private set; }

        [ObservableProperty] public partial bool ShowsProgress { get; private set; }
        [ObservableProperty] public partial bool CanDownload { get; private set; }
        [ObservableProperty] public partial bool CanCancelDownload { get; private set; }
        [ObservableProperty] public partial bool CanRestart { get; private set; }
        [ObservableProperty] public partial bool CanChangeAutoCheck { get; private set; }
        [ObservableProperty] public partial string AutoCheckToolTip { get; private set; } = "";

        public bool AutoCheck
        {
            get => _updates.AutoCheckEnabled;
            set
            {
                // Skips writing and notifying when the value is unchanged; if the service raises
                // its own AutoCheckEnabled change, OnUpdatesChanged notifies AutoCheck again.
                if (_updates.AutoCheckEnabled == value) return;
                _updates.AutoCheckEnabled = value;
                OnPropertyChanged(nameof(AutoCheck));
            }
        }

        // -------------------------------------------------------------- commands

        public void Detach()
        {
            if (_detached) return;
            _detached = true;
            _updates.PropertyChanged -= OnUpdatesChanged;
        }

        [RelayCommand]
        private void Download()
        {
            // The returned task is discarded and the dialog closes at once, without waiting for
            // the download.
            _ = _updates.DownloadAsync(); // progress arrives on the service's own events
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        private void CancelDownload() => _updates.CancelDownload();

        [RelayCommand]
        private void RestartNow()
        {
            // When the callback returns false, nothing is raised and the dialog stays open.
            if (_restartNow()) CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnUpdatesChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_detached) return;
            // A null property name means that everything changed, so AutoCheck is notified for
            // that case too; any change, whatever its name, runs a full Refresh.
            if (e.PropertyName is nameof(IUpdateService.AutoCheckEnabled) or null)
                OnPropertyChanged(nameof(AutoCheck));
            Refresh();
        }

        private void Refresh()
        {
            UpdateState state = _updates.State;
            UpdateOffer offer = _updates.Offer;

            // The bar and the text always get 0 to 100, for example a reported 104 becomes 100 and
            // -1 becomes 0.
            int percent = Math.Clamp(_updates.DownloadPercent, 0, 100);
            // A null LastError becomes "", so Error is never null and the window can test its
            // Length.
            string error = _updates.LastError ?? "";
            UpdateWindowView view = UpdateText.Window(state, percent, error);

            // When the offer has just changed, NotesVersion here still holds the previous version;
            // it is updated further down.
            VersionLine = UpdateText.VersionLine(offer, _updates.CurrentVersion, error, NotesVersion);
            SizeLine = offer is null ? "" : UpdateText.SizeLine(offer.DownloadBytes, DisplayFormat.Size(offer.DownloadBytes));

            ShowsProgress = view.ShowsProgress;
            CanDownload = view.CanDownload;
            CanCancelDownload = view.CanCancelDownload;
            CanRestart = view.CanRestart;
            CloseText = view.CloseButton;
            // Drops the access-key underscore for the automation name, for example "_Later" gives
            // "Later".
            CloseName = view.CloseButton.Replace("_", "", StringComparison.Ordinal);
            Percent = percent;
            Status = view.Status;
            Hint = view.Hint;
            Error = error;

            // An Unsupported state disables the checkbox, and its tooltip is then built from
            // UnsupportedReason.
            CanChangeAutoCheck = state != UpdateState.Unsupported;
            AutoCheckToolTip = UpdateText.AutoCheckToolTip(state, _updates.UnsupportedReason);

            // one window for the whole inquire-download-apply session.
            // the download phase advertises what we are downloading,
            // and from then on the notes are that version's, not the older offer's it replaced:
            if (offer is not null && !string.Equals(offer.Version, NotesVersion, StringComparison.Ordinal))
            {
                NotesVersion = offer.Version;
                NotesMarkdown = offer.NotesMarkdown;
                NotesChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
