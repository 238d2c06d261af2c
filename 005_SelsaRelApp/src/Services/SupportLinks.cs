/*
 * Gathers the app's web addresses and the shell calls that open an address, a folder, or a file
 * selected in Explorer. Each opener hands its target to the Windows shell through Process.Start
 * with UseShellExecute. Any failure is logged with AppLog.Warn and returned as false instead of
 * thrown, so callers can show their own message. Buy builds the purchase address from a licence
 * id, and the fixed addresses are created once as static properties.
 */
using System;
using System.Diagnostics;

namespace SelsaRel.App.Services
{
    public static class SupportLinks
    {
        public static Uri Buy(string licenceId)
        {
            // A blank or whitespace id gives the plain purchase address. Otherwise the id is
            // trimmed and escaped as a query value, so "AB 12 " is sent as "AB%2012".
            return new Uri(string.IsNullOrWhiteSpace(licenceId)
                ? "https://account.vendor.example/buy/selsarel"
                : "https://account.vendor.example/buy/selsarel?lid=" + Uri.EscapeDataString(licenceId.Trim()));
        }

        public static bool Open(Uri address)
        {
            // Only a null address throws; every failure to start the shell is caught below and
            // reported as false.
            if (address == null)
                throw new ArgumentNullException("address");
            try
            {
                Process.Start(new ProcessStartInfo { FileName = address.AbsoluteUri, UseShellExecute = true });
                return true;
            }
            catch (Exception exception)
            {
                AppLog.Warn("Opening " + address.AbsoluteUri + " failed", exception);
                return false;
            }
        }

        public static bool OpenFolder(string folder)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
                return true;
            }
            catch (Exception exception)
            {
                AppLog.Warn("Opening " + folder + " failed", exception);
                return false;
            }
        }

        public static bool ShowFileInFolder(string file)
        {
            try
            {
                // The path is wrapped in quotes after /select, so a path with spaces stays one
                // argument and Explorer opens its folder with the file highlighted.
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + file + "\"", UseShellExecute = true });
                return true;
            }
            catch (Exception exception)
            {
                AppLog.Warn("Showing " + file + " in Explorer failed", exception);
                return false;
            }
        }

        public static Uri Portal { get; } = new Uri("https://account.vendor.example");

        public static Uri StartTrial { get; } = new Uri("https://account.vendor.example/trial/selsarel");

        public static Uri OfflineActivation { get; } = new Uri("https://account.vendor.example/offline");

        public static Uri Support { get; } = new Uri("https://vendor.example");

        public static Uri ReleaseNotesOnline { get; } = new Uri("https://account.vendor.example/selsarel/release-notes");

        public static Uri BugReportEndpoint { get; } = new Uri("https://vendor.example/api/v1/ticket/public/create");
    }
}
