/*
 * Opens the system folder picker at a typed folder when that folder, or failing that its parent,
 * answers a time-limited probe. PickAsync normalises the typed text, probes off the UI thread
 * through StartFolder, then shows the dialog over the owner and returns the chosen folder, or null
 * on cancel.
 */
using Microsoft.Win32;
using System.Windows;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// The folder browser behind the places in the app that ask for a folder. Browsing starts where the person
/// is already working -- the typed value -- rather than wherever Windows last left the dialog.
/// A typed folder that cannot be reached does not open an error box; the dialog starts one level up instead.
/// </summary>
internal static class FolderBrowse
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(1);

    /* An unreachable start folder is replaced by its parent; when neither answers, the dialog opens
       wherever Windows chooses. A window that has gone away by then is reported as a cancelled choice. */
    public static async Task<string?> PickAsync(Window owner, string? typed, string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        var folder = RecoveryCopies.NormalizeFolder(typed);
        if (folder is not null)
        {
            // The probes run on a worker thread, so a slow path does not freeze the window; with a
            // parent probe as well, this can take about two seconds.
            var start = await System.Threading.Tasks.Task.Run(() => StartFolder(folder));
            if (start is not null)
                dialog.InitialDirectory = start;
        }
        if (!owner.IsVisible)
            return null;
        return DialogHost.ShowCommon(dialog, owner) ? dialog.FolderName : null;
    }

    private static string? StartFolder(string folder)
    {
        var probe = RecoveryCopies.ProbeFolder(folder, ProbeTimeout);
        // A null probe gives up at once; only a false result goes on to try the parent.
        if (probe is null)
            return null;
        if (probe is true)
            return folder;
        // Example: "D:\Cases\Smith" failing its probe leads to "D:\Cases"; a root such as "D:\"
        // has no parent, so the dialog opens with no start folder.
        var parent = Path.GetDirectoryName(folder);
        return parent is not null && RecoveryCopies.ProbeFolder(parent, ProbeTimeout) is true ? parent : null;
    }
}
