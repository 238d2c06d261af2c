/*
 * Derives the identity a Windows workstation presents for a licence seat: a hashed id and a
 * display name, both fixed at construction. The constructor reads MachineGuid through a probe,
 * falling back to a GUID kept in a file when that read is blank. It then checks whether the host
 * is a multi-session server, and only then reads the session user's SID. With a SID, guid and SID
 * are hashed together into an M2- id and the name gains an id-derived suffix; otherwise the guid
 * alone becomes an M1- id. The fallback file is written via temp file and move, so concurrent
 * processes settle on one GUID.
 */
using System.Security.Cryptography;
using System.Text;

namespace SelsaRel.Licensing;

/// <summary>
/// Stable per-workstation id from the MachineGuid registry value. The raw value never leaves the process — only the
/// SHA-256 digest is sent. A fallback GUID, persisted in the caller's folder, is generated if the registry read fails.
///
/// <para>REMOTE DESKTOP SERVER: on a multi-session Windows Server the default is a <b>per-user</b> machine id, so each
/// concurrent user holds its own seat instead of all sessions collapsing onto one (interactive workstations are
/// unchanged). The per-user id is deterministic from the same MachineGuid + the session user's SID and is identical for
/// a user across sessions.</para>
/// </summary>
public sealed class WindowsMachineIdentity : IMachineIdentity
{
    internal const string FallbackFileName = "machine.id";
    internal const string UserSeparator = " · user ";
    /// <summary>
    /// Caps both name forms at 64; the per-user form shortens the computer name so its 12-character
    /// suffix always fits.
    /// </summary>
    private const int MaxNameLength = 64;

    /// <summary>
    /// All four are set once in the constructor and never change, so the properties return the same
    /// values for the instance's lifetime.
    /// </summary>
    private readonly string _machineId;
    private readonly string _machineName;
    private readonly bool _isMultiSessionHost;
    private readonly bool _isPerUser;

    /// <param name="fallbackFolder">Where the pseudonymous fallback GUID is kept when MachineGuid is unreadable.</param>
    public WindowsMachineIdentity(string fallbackFolder)
        : this(fallbackFolder, MachineProbe.Windows, Environment.MachineName)
    {
    }

    public string MachineId => _machineId;

    public string MachineName => _machineName;

    public bool IsMultiSessionHost => _isMultiSessionHost;

    public bool IsPerUser => _isPerUser;

    internal WindowsMachineIdentity(string fallbackFolder, Func<string?> readMachineGuid, string machineName)
        : this(fallbackFolder, MachineProbe.Workstation(readMachineGuid), machineName)
    {
    }

    /// <summary>
    /// <paramref name="probe"/> supplies the machine reads, so they can be replaced with asserted inputs.
    /// </summary>
    internal WindowsMachineIdentity(string fallbackFolder, MachineProbe probe, string computerName)
    {
        ArgumentException.ThrowIfNullOrEmpty(fallbackFolder);
        ArgumentNullException.ThrowIfNull(probe);
        var machineGuid = probe.MachineGuid();
        // A null, empty or whitespace guid triggers the file fallback, so the id below always has
        // a guid to hash.
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            machineGuid = LoadOrCreateFallbackId(fallbackFolder);
        }

        // Fail-open server gate: an unprobeable edition leaves this false.
        _isMultiSessionHost = IsMultiSession(probe.ProductType(), probe.EditionId());

        // Fail-open for per-user split: an unreadable SID keeps the machine-wide id rather than locking out. The
        // SID is only read on a multi-session host.
        var userSid = _isMultiSessionHost ? probe.UserSid() : null;

        if (!string.IsNullOrWhiteSpace(userSid))
        {
            _isPerUser = true;
            _machineId = PerUserMachineIdFor(machineGuid, userSid);
            // The name is built from the finished id, so the visible suffix always matches the
            // seat's hash.
            _machineName = PerUserNameFor(computerName, _machineId);
        }
        else
        {
            _machineId = MachineIdFor(machineGuid);
            _machineName = TrimName(computerName);
        }
    }

    /// <summary>Base32 of the SHA-256, cut to 26 characters.</summary>
    internal static string MachineIdFor(string machineGuid)
    {
        // Trimming and lower-casing make differently rendered forms of one guid hash alike; the v1
        // tag keeps this input distinct from the v2 per-user input. The id is always 29
        // characters: M1- plus 26.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes($"selsarel/machine/v1\n{machineGuid.Trim().ToLowerInvariant()}"));
        return "M1-" + LicenceEncoding.Base32(digest, "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567")[..26];
    }

    /// <summary>Per-user id: same SHA-256 shape over "machineGuid \n SID" with a DISTINCT prefix so no class
    /// collides; the SID is case-normalized so any rendering of the same account agrees.</summary>
    internal static string PerUserMachineIdFor(string machineGuid, string userSid)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"selsarel/machine/v2\n{machineGuid.Trim().ToLowerInvariant()}\n{userSid.Trim().ToUpperInvariant()}"));
        return "M2-" + LicenceEncoding.Base32(digest, "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567")[..26];
    }

    /// <summary>"HOST · user ABCD" — the hash suffix is already pseudonymous, so show 4 of its 26 chars: two RDS users
    /// signing into HOST daily are distinguishable in the admin view without exposing any identifying user material.
    /// Truncated to always leave room for the suffix.</summary>
    internal static string PerUserNameFor(string? computerName, string perUserMachineId)
    {
        // Indexes 3 to 6 skip the M2- prefix and take four hash characters; with the separator the
        // suffix is 12 characters.
        var suffix = UserSeparator + perUserMachineId[3..7];
        var baseName = TrimName(computerName);
        // Example: a 60-character name plus the 12-character suffix exceeds 64, so the name is cut
        // to 52 characters and trailing spaces dropped.
        if (baseName.Length + suffix.Length > MaxNameLength)
        {
            baseName = baseName[..(MaxNameLength - suffix.Length)].TrimEnd();
        }

        // TrimStart matters for a null or blank computer name: the result then starts with the
        // dot, as in "· user ABCD".
        return (baseName + suffix).TrimStart();
    }

    /// <summary>Multi-session Remote Desktop server = ProductType ServerNT/LanmanNT, or the ServerRdsh edition.
    /// Exposed for deterministic tests; the probes are injected.</summary>
    internal static bool IsMultiSession(string? productType, string? editionId)
    {
        // ServerNT / LanmanNT are the PARENT types: Datacenter/Standard/Web/Essentials editions report
        // productType=ServerNT, so any server type counts as multi-session.
        var type = productType?.Trim() ?? "";
        // Examples: ServerNT with any edition gives true; WinNT with ServerRdsh gives true through
        // the check below; WinNT with Professional, or both values null, gives false.
        if (type.Equals("ServerNT", StringComparison.OrdinalIgnoreCase)
            || type.Equals("LanmanNT", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.Equals(editionId?.Trim(), "ServerRdsh", StringComparison.OrdinalIgnoreCase);
    }

    internal static string TrimName(string? name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        // Null becomes empty; a 70-character name keeps its first 64 characters, and TrimEnd may
        // shorten it further.
        return trimmed.Length <= MaxNameLength ? trimmed : trimmed[..MaxNameLength].TrimEnd();
    }

    private static string LoadOrCreateFallbackId(string folder)
    {
        var file = Path.Combine(folder, FallbackFileName);
        // A valid stored GUID is reused, so the identity survives restarts; a missing, unreadable
        // or non-GUID file falls through to drawing a new one.
        var existing = TryReadGuid(file);
        if (existing is not null)
        {
            return existing;
        }

        var id = Guid.NewGuid().ToString("D");
        try
        {
            Directory.CreateDirectory(folder);

            // Write TO a unique temp file and MOVE into place: a concurrent reader can never observe a
            // truncated file, and the only overwrite ever permitted is a half-written one. An existing
            // file that holds a GUID WINS — the losing twin disposes its freshly drawn value,
            // so even two processes drawing simultaneously converge on one identity.
            var temp = Path.Combine(folder, $"{FallbackFileName}.{Guid.NewGuid():N}.tmp");
            File.WriteAllText(temp, id + Environment.NewLine);
            try
            {
                // Overwrite is allowed only when the target exists without a valid GUID; if
                // another process already placed a valid one, the move throws and the catch below
                // adopts that value.
                var overwriteHalfWritten = File.Exists(file) && TryReadGuid(file) is null;
                File.Move(temp, file, overwriteHalfWritten);
            }
            catch (IOException)
            {
                TryDelete(temp);
                // If this re-read also finds no GUID, control leaves both try blocks and the
                // freshly drawn id is returned without being stored.
                var raced = TryReadGuid(file);
                if (raced is not null)
                {
                    return raced;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cannot persist — degrade to an ephemeral per-process id (undercounts activations, never blocks).
        }

        return id;
    }

    private static string? TryReadGuid(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // Valid content is re-rendered in the hyphenated D format; unparsable content returns
            // null, which callers treat as no usable file.
            return Guid.TryParse(File.ReadAllText(path).Trim(), out var g) ? g.ToString("D") : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Leftover temp — inert; the next load ignores it.
        }
    }
}
