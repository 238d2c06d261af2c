/*
 * Drives the licence dialog: the constructor ties the window to a LicenceViewModel, and the view
 * model's property changes and Unlocked event steer button emphasis, focus and closing. Button
 * handlers either call the view model directly or run its async operations through RunSafely,
 * which logs failures instead of letting them escape an async void handler. File import, clipboard
 * copy and browser launch stay in the window because they need the window as owner or touch the
 * UI. The view model is owned from construction to Closed, where its handlers are detached and it
 * is disposed; closing first cancels any running operation.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using SelsaRel.App.Services;
using SelsaRel.Licensing;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// The one licence window: the EULA step (until the licence terms are accepted), then
/// activation (a key, or a licence file imported or pasted), licence status with machine
/// management (check now, deactivate, remove this machine), the online account portal
/// (buy a key, start a trial, open the portal), and an offline-activation fold-out.
/// Closing the window cancels any licence operation still running.
/// </summary>
public partial class LicenceWindow : Window
{
    /// <summary>
    /// Largest file the Import file button reads: anything bigger is the wrong file and
    /// must not be read into memory.
    /// </summary>
    private const long MaxLicenceFileBytes = 256 * 1024;

    public LicenceWindow(LicenceViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        // The window can grow to the work area less 32 pixels but never below 400: a 1040-pixel
        // work area allows 1008, a 300-pixel one still allows 400. Taller content then scrolls in
        // the ScrollViewer.
        MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 32);

        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        viewModel.Unlocked += OnUnlocked;
        Closing += OnClosing;
        // Handlers come off before Dispose, so nothing the view model raises afterwards reaches a
        // closed window.
        Closed += (_, _) =>
        {
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            viewModel.Unlocked -= OnUnlocked;
            viewModel.Dispose();
        };

        // PropertyChanged only reports later changes, so the starting emphasis is applied here
        // once.
        UpdateProminence();
        // Focus goes to Accept while the terms are unaccepted and to the key box once they are.
        DialogHost.FocusOnLoad(this, viewModel.IsEulaStep ? AcceptEulaButton : KeyInputBox);
    }

    public LicenceViewModel ViewModel { get; }

    /// <summary>
    /// Tracks state the code behind must follow: the lead action swaps between the two
    /// buttons, and busy/step changes return focus to where the user was working.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(LicenceViewModel.IsUpgradeProminent):
                UpdateProminence();
                break;
            // Only the change back to idle restores focus; going busy does nothing here.
            case nameof(LicenceViewModel.IsBusy) when !ViewModel.IsBusy:
                // Controls that were disabled while a licence check ran reject focus until
                // the dispatcher has re-enabled them, so the restore is queued rather than
                // done inline.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, RestoreFocus);
                break;
            case nameof(LicenceViewModel.IsEulaStep):
                // Leaving the terms step reveals the body, whose key box can only take focus after
                // layout. Hence the queued call and the IsLoaded check in case the window closed
                // first.
                if (!ViewModel.IsEulaStep)
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
                    {
                        if (IsLoaded) KeyInputBox.Focus();
                    });
                break;
        }
    }

    private void UpdateProminence()
    {
        // When an upgrade is prominent, buying leads; otherwise activating does.
        var buyFirst = ViewModel.IsUpgradeProminent;
        // FindResource throws if a style key is missing, so these four names must exist in the
        // application resources.
        BuyButton.Style = (Style)FindResource(buyFirst ? "BodyPrimaryButton" : "BodyButton");
        ActivateButton.Style = (Style)FindResource(buyFirst ? "DialogButton" : "PrimaryDialogButton");
    }

    private void RestoreFocus()
    {
        // Give focus back only when nothing else kept it: a control the user tabbed to
        // during a check must not lose their place to the window.
        if (!IsActive || (IsKeyboardFocusWithin && Keyboard.FocusedElement is UIElement { IsEnabled: true }))
            return;
        KeyInputBox.Focus();
    }

    private void OnUnlocked(object? sender, EventArgs e)
    {
        // Posted so the close happens after the view model has finished its own work.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
            () =>
            {
                // IsLoaded guards against a close that already happened between the event and this
                // queued call. Setting DialogResult closes the dialog and reports success to its
                // caller.
                if (IsLoaded) DialogResult = true;
            });
    }

    /// <summary>
    /// Cancelling on Closing rather than Closed stops a running operation before the view model is
    /// disposed.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e) =>
        ViewModel.CancelOperation();

    // --- EULA step ---

    private void OnAcceptEula(object sender, RoutedEventArgs e) => ViewModel.AcceptEula();

    private void OnOpenEula(object sender, RoutedEventArgs e) => OpenLink(EulaTerms.Url);

    // --- Shared actions ---

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        // Pushes any pending edit in the focused text box to its binding, so the operation sees
        // the latest typed text.
        DialogHost.CommitFocusedTextBox();
        await RunSafely(ViewModel.ActivateAsync);
    }

    private async void OnCheckNow(object sender, RoutedEventArgs e) =>
        await RunSafely(ViewModel.CheckNowAsync);

    private async void OnDeactivate(object sender, RoutedEventArgs e)
    {
        // The seat is freed only when the user picks Deactivate; Cancel leaves everything
        // untouched.
        if (DialogHost.Confirm(this,
                "Deactivate this machine",
                $"Deactivate SelsaRel on {ViewModel.MachineName}?\n\n" +
                "This frees its seat for another computer. SelsaRel then locks on this computer until a licence key is activated again. Save your work first.",
                "_Deactivate", "Cancel", MessageKind.Warning, true))
            await RunSafely(ViewModel.DeactivateAsync);
    }

    /// <summary>
    /// Unlike the other machine actions, this one is synchronous and goes straight to the view
    /// model without RunSafely.
    /// </summary>
    private void OnRemoveLocal(object sender, RoutedEventArgs e)
    {
        if (DialogHost.Confirm(this,
                "Remove licence from this machine",
                "Remove the licence from this computer?\n\n" +
                "SelsaRel then locks here until a licence is activated again. The seat stays taken until you remove " +
                "this computer in the account portal (Manage machines online); for an offline licence file, only once the file would have expired (the portal shows the date).",
                "_Remove", "Cancel", MessageKind.Warning, true))
            ViewModel.RemoveLocal();
    }

    // --- Account portal chrome ---

    private void OnBuy(object sender, RoutedEventArgs e) => OpenLink(ViewModel.BuyAddress);

    private void OnStartTrial(object sender, RoutedEventArgs e) =>
        OpenLink(SupportLinks.StartTrial);

    private void OnOpenPortal(object sender, RoutedEventArgs e) => OpenLink(SupportLinks.Portal);

    private void OnOpenOfflinePage(object sender, RoutedEventArgs e) =>
        OpenLink(SupportLinks.OfflineActivation);

    // --- Activation via offline licence file ---

    private void OnToggleOffline(object sender, RoutedEventArgs e)
    {
        // Closing the fold-out needs nothing more, but opening it also scrolls to the machine code
        // and focuses it.
        ViewModel.IsOfflineOpen = !ViewModel.IsOfflineOpen;
        if (!ViewModel.IsOfflineOpen)
            return;
        // The fold-out may open below the visible part of the window — bring the machine
        // code with it.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            RequestCodeBox.BringIntoView();
            RequestCodeBox.Focus();
        });
    }

    private void OnCopyRequestCode(object sender, RoutedEventArgs e)
    {
        // The Copy button is disabled through the same property, but a click can race the binding.
        if (!ViewModel.HasRequestCode)
            return;
        try
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard.
            // Both paths end with the code selected, so the user can copy it by hand.
            Clipboard.SetText(ViewModel.RequestCode);
            // Select too, so the user sees what was copied.
            RequestCodeBox.Focus();
            RequestCodeBox.SelectAll();
        }
        catch (ExternalException)
        {
            // Clipboard busy; fall back to manual copy.
            RequestCodeBox.Focus();
            RequestCodeBox.SelectAll();
        }
    }

    /// <summary>
    /// Picks a file, refuses oversized ones, reads it as text and hands the text to the view model.
    /// A cancelled picker or a failed read leaves the view model untouched.
    /// </summary>
    private void OnImportFile(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import licence file",
            Filter = "SelsaRel licence (*.unzlic;*.txt)|*.unzlic;*.txt|All files (*.*)|*.*",
            CheckFileExists = true
        };
        if (!DialogHost.ShowCommon(dialog, this))
            return;

        string licence;
        try
        {
            var info = new FileInfo(dialog.FileName);
            // The cap is 262,144 bytes, so a 300 KB file is refused before any of it is read.
            if (info.Length > MaxLicenceFileBytes)
            {
                DialogHost.Alert(this, "Import licence file", $"{info.Name} is too large to be a SelsaRel licence file. Choose the .unzlic file from the portal.",
                    MessageKind.Warning);
                return;
            }
            licence = File.ReadAllText(info.FullName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DialogHost.Alert(this, "Import licence file", $"The file couldn't be read: {ex.Message}", MessageKind.Warning);
            return;
        }
        ViewModel.Import(licence);
    }

    private void OnImportPasted(object sender, RoutedEventArgs e)
    {
        // The paste box is a multi-line field: its Import button acts on what's typed or
        // pasted but not yet committed.
        DialogHost.CommitFocusedTextBox();
        // Sends the pasted text exactly as held by the view model, through the same Import used
        // for files.
        ViewModel.Import(ViewModel.PastedLicence);
    }

    private void OpenLink(Uri address)
    {
        // When no browser opens, the address is shown in full so it can be typed elsewhere.
        if (!SupportLinks.Open(address))
            DialogHost.Alert(this, "Open in browser", $"The browser couldn't be opened. Go to this address on any device:\n\n{address.AbsoluteUri}",
                MessageKind.Warning);
    }

    /// <summary>
    /// The click handlers are async void, so an exception escaping them would surface on the
    /// dispatcher. Here every failure is logged and swallowed, and the user sees only what the view
    /// model itself reports.
    /// </summary>
    private static async System.Threading.Tasks.Task RunSafely(Func<System.Threading.Tasks.Task> operation)
    {
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            AppLog.Error("Licence window operation failed", ex);
        }
    }
}
