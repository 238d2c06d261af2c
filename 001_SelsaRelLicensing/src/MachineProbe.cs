/*
 * Gathers the values that identify a computer through four separate readers, so a reader that
 * returns null or fails leaves the others usable. The readers are delegates, so nothing is read
 * until one is invoked. Windows reads three values under the local machine hive and the running
 * account's SID. Workstation fixes the product type and edition, takes the guid reader from the
 * caller and reports no SID. Each real reader returns null off Windows or on an access error
 * instead of throwing.
 */
namespace SelsaRel.Licensing;

using System;

using Microsoft.Win32;

using System.Security.Principal;


// A machine probe whose readers can each fail on their own.
internal sealed record MachineProbe(
    Func<string?> MachineGuid,
    Func<string?> ProductType,
    Func<string?> EditionId,
    Func<string?> UserSid )
{
    /// <summary>The real machine: independent registry readers and the current account's SID.</summary>
    public static MachineProbe Windows { get; } = new(
        MachineGuid: () => ReadLocalMachine( @"SOFTWARE\Microsoft\Cryptography", "MachineGuid" ),
        ProductType: () => ReadLocalMachine( @"SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType" ),
        EditionId: () => ReadLocalMachine( @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID" ),
        UserSid: ReadUserSid );

    /// <summary>
    /// A workstation probe: the given machine guid, a <c>WinNT</c> Professional machine
    /// and no user SID.
    /// </summary>
    public static MachineProbe Workstation( Func<string?> machineGuid ) =>
        new(
            machineGuid,
            ProductType: () => "WinNT",
            EditionId: () => "Professional",
            UserSid: () => null );

    /// <summary>
    /// Reads one string value and returns null when the key or value is absent or the value is not
    /// a string; a DWORD value, for example, becomes null through the as cast.
    /// </summary>
    private static string? ReadLocalMachine( string subKey, string name )
    {
        // Returning early here also keeps the Windows-only registry API from being reached on
        // other platforms.
        if( !OperatingSystem.IsWindows() ) return null;
        try
        {
            // Opening the 64-bit view explicitly makes a 32-bit process read the same keys as a
            // 64-bit one rather than the redirected ones.
            using var hklm = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64 );
            using var key = hklm.OpenSubKey( subKey );
            return key?.GetValue( name ) as string;
        }
        catch( Exception ex ) when( ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException )
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the SID string of the account running the process, or null when the identity has no
    /// user SID or cannot be read.
    /// </summary>
    private static string? ReadUserSid()
    {
        if( !OperatingSystem.IsWindows() ) return null;
        try
        {
            // The identity wraps an OS token handle, which the using releases.
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User?.Value;
        }
        catch( Exception ex ) when( ex is System.Security.SecurityException or UnauthorizedAccessException or InvalidOperationException )
        {
            return null;
        }
    }
}
