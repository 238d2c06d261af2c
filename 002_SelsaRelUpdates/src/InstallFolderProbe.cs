/*
 * Answers whether the current user can create files in a folder by creating one there. A missing
 * folder, and any access, I/O or security failure, all come back as false.
 */
using System.IO;
namespace SelsaRel.Updates
{
    /// <summary>
    /// Tests the install folder on the disk rather than reasoning about ACLs: it creates a
    /// throwaway file there and reports whether that worked.
    /// </summary>
    /// <remarks>
    /// The probe is created exclusively, under a name carrying the process id and a fresh guid,
    /// and <c>FileOptions.DeleteOnClose</c> removes it as soon as the handle closes, so nothing
    /// is left behind.
    /// </remarks>
    internal sealed class InstallFolderProbe : IInstallFolderProbe
    {
        public bool IsWritable(string folder)
        {
            if (!Directory.Exists(folder))
                return false;
            // The process id and a fresh guid make a clash with another probe or an existing file
            // improbable. A clash would make FileMode.CreateNew throw IOException and report
            // false.
            var probe = Path.Combine(folder, $".selsarel-write-probe-{Environment.ProcessId}-{Guid.NewGuid():N}");
            try
            {
                using var stream = new FileStream(
                    probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 1,
                    FileOptions.DeleteOnClose);
                // Returning inside the using block still disposes the stream, and DeleteOnClose
                // removes the file at that moment.
                return true;
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                UpdateLog.Info($"The install folder {folder} isn't writable by this user ({exception.GetType().Name}).");
                return false;
            }
        }
    }
}
