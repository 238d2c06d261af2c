/*
 * Shows the app's windows and the system's file pickers over an owner. ShowModal makes the owner
 * (or, when that can't own anything, the app's main window) the window's owner and centres it
 * there, then reports whether the window closed accepted. Confirm and Alert put a MessageWindow up
 * the same way. FocusOnLoad, CommitFocusedTextBox and AnnounceWhenShown are the small keyboard and
 * screen-reader chores every dialog shares.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using SelsaRel.App.Services;

namespace SelsaRel.App.Dialogs;

/// <summary>Puts the app's windows up over their owner, modally, and reads back whether they were accepted.</summary>
public static class DialogHost
{
    /// <summary>
    /// Shows <paramref name="window"/> modally, owned by and centred over <paramref name="owner"/>
    /// (see <see cref="UsableOwner"/>); true when it closed accepted.
    /// </summary>
    /// <param name="modal">
    /// True for a window that runs a task of its own (the export): it keeps a button of its own on the
    /// taskbar, where its progress shows, rather than sitting on its owner's.
    /// </param>
    public static bool ShowModal(Window window, Window? owner, bool modal = false)
    {
        ArgumentNullException.ThrowIfNull(window);
        var usable = UsableOwner(owner);
        if (usable is not null && !ReferenceEquals(usable, window))
        {
            window.Owner = usable;
            // A window that places itself (Manual) keeps its own position.
            if (window.WindowStartupLocation != WindowStartupLocation.Manual)
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else if (window.WindowStartupLocation != WindowStartupLocation.Manual)
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // Without an owner the window is the app's only visible one, so it needs a taskbar button.
        window.ShowInTaskbar = modal || window.Owner is null;
        return window.ShowDialog() == true;
    }

    /// <summary>Shows a system file or folder picker over <paramref name="owner"/>; true when a choice was made.</summary>
    public static bool ShowCommon(Microsoft.Win32.CommonDialog dialog, Window? owner)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        var usable = UsableOwner(owner);
        return (usable is null ? dialog.ShowDialog() : dialog.ShowDialog(usable)) == true;
    }

    /// <summary>
    /// The window a dialog can be owned by: <paramref name="owner"/> when it is shown, otherwise the
    /// app's main window or its active window when one of those is; null when there is none.
    /// </summary>
    public static Window? UsableOwner(Window? owner)
    {
        // A hidden or minimized window would take the dialog out of sight with it.
        static bool Usable(Window? window) => window is { IsVisible: true } && window.WindowState != WindowState.Minimized;
        if (Usable(owner)) return owner;
        var app = Application.Current;
        if (app is null) return null;
        if (Usable(app.MainWindow)) return app.MainWindow;
        return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && Usable(w));
    }

    /// <summary>Asks a question with two answers; true when <paramref name="confirmText"/> was chosen.</summary>
    public static bool Confirm(Window? owner, string title, string message, string confirmText, string cancelText,
        MessageKind kind = MessageKind.Question, bool cancelIsDefault = false)
    {
        var window = new MessageWindow(title, message, kind, MessageButtons.OkCancel, confirmText, cancelText, cancelIsDefault);
        ShowModal(window, owner);
        return window.Result == MessageResult.Ok;
    }

    /// <summary>Tells the user something, with an OK button.</summary>
    public static void Alert(Window? owner, string title, string message, MessageKind kind = MessageKind.Info) =>
        ShowModal(new MessageWindow(title, message, kind, MessageButtons.Ok, null, null, false), owner);

    /// <summary>Gives <paramref name="element"/> the keyboard focus once <paramref name="window"/> has loaded.</summary>
    public static void FocusOnLoad(Window window, IInputElement element)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.Loaded += (_, _) =>
        {
            element.Focus();
            Keyboard.Focus(element);
        };
    }

    /// <summary>
    /// Pushes the text of the focused text box into its binding: a box bound on LostFocus has not
    /// written its text yet when a button's Click or a shortcut runs.
    /// </summary>
    public static void CommitFocusedTextBox()
    {
        if (Keyboard.FocusedElement is TextBox box)
            BindingOperations.GetBindingExpression(box, TextBox.TextProperty)?.UpdateSource();
    }

    /// <summary>
    /// Has a screen reader read <paramref name="target"/> out whenever <paramref name="propertyName"/> of
    /// <paramref name="source"/> changes and the target shows text, so a problem line appearing under a box is heard.
    /// </summary>
    public static void AnnounceWhenShown(INotifyPropertyChanged source, string propertyName, FrameworkElement target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        AutomationProperties.SetLiveSetting(target, AutomationLiveSetting.Assertive);
        source.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != propertyName) return;
            // After the binding and layout have caught up, so visibility and text are the new ones.
            target.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (!target.IsVisible || target is TextBlock { Text.Length: 0 }) return;
                (UIElementAutomationPeer.FromElement(target) ?? UIElementAutomationPeer.CreatePeerForElement(target))
                    ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            });
        };
    }
}
