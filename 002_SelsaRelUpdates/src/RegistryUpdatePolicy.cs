/*
 * Reports a machine or user policy that turns updating off by reading one registry value under the
 * policy key. HKLM is read before HKCU, and anything that can't be read counts as not set.
 */
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;
namespace SelsaRel.Updates
{
    /// <summary>
    /// Whether IT has turned updates off: a <c>DisableUpdates</c> value under the SelsaRel policy
    /// key, in HKLM or HKCU, set with Group Policy (or by hand) on a machine where updating is
    /// somebody else's job.
    /// </summary>
    internal sealed class RegistryUpdatePolicy : IUpdatePolicy
    {
        /// <summary>The policy key, looked up in either hive.</summary>
        private const string PolicyKey = @"SOFTWARE\Policies\Bayberry\SelsaRel";

        private const string DisableUpdatesValue = "DisableUpdates";

        public bool UpdatesDisabled
        {
            get
            {
                if (!OperatingSystem.IsWindows())
                    return false;
                // HKLM is read first, and || stops there when it is set, so HKCU isn't opened.
                // Either hive on its own is enough to turn updates off.
                return IsSet(Registry.LocalMachine, "HKLM") || IsSet(Registry.CurrentUser, "HKCU");
            }
        }

        /// <param name="value">What the registry holds for the value: a DWORD or QWORD other than zero, or a string that reads 1, counts as on.</param>
        internal static bool IsOn(object? value) => value switch
        {
            int number => number != 0,
            long number => number != 0,
            string text => text.Trim() == "1",
            _ => false,
        };

        /// <remarks>Catches what can happen to a key's existence or ACL: <see cref="SecurityException"/>, <see cref="UnauthorizedAccessException"/> and <see cref="IOException"/>. An exception from somewhere else is a bug, and escapes as one.</remarks>
        [SupportedOSPlatform("windows")]
        private static bool IsSet(RegistryKey hive, string name)
        {
            try
            {
                // A missing key gives null, GetValue isn't reached, and IsOn(null) is false. A
                // string value of " 1 " counts as on after trimming, while "true" or "2" does not.
                using var key = hive.OpenSubKey(PolicyKey);
                if (!IsOn(key?.GetValue(DisableUpdatesValue)))
                    return false;
                UpdateLog.Info($"{name}\\{PolicyKey} {DisableUpdatesValue} is set: updates are managed by IT.");
                return true;
            }
            catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
            {
                // An unreadable key is logged as a warning and counted as not set, so a broken ACL
                // leaves updates on.
                UpdateLog.Warn(name + "\\" + PolicyKey + " couldn't be read", exception);
                return false;
            }
        }
    }
}
