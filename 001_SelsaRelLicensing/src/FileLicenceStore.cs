/*
 * Persists the licence token and local licence state as two files in one folder, and copes with
 * missing, locked or malformed content. Every read goes through ReadText, which retries briefly.
 * Every write goes through WriteAtomically, which writes a uniquely named temp file beside the
 * target and then moves it into place. SaveState re-reads the current JSON so FormatState can
 * carry over properties it doesn't produce. Timestamps are stored in UTC round-trip form, and
 * absent or unparseable values read back as null.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace SelsaRel.Licensing;

public sealed class FileLicenceStore : ILicenceStore
{
    internal const string TokenFileName = "license.token";
    internal const string StateFileName = "state.json";
    private const string EulaVersionName = "eulaVersion";
    private const string EulaAcceptedName = "eulaAcceptedAt";

    private const string LastRefreshOkName = "lastRefreshOk";
    private const string LastAttemptName = "lastAttempt";
    private const string HighWaterName = "highWater";
    private const string LastServerMessageName = "lastServerMessage";

    private readonly string _folder;

    public FileLicenceStore(string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        _folder = folder;
    }

    /// The folder the store reads in production: <c>%LOCALAPPDATA%\SelsaRel\license</c>.
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelsaRel", "license");

    internal string Folder => _folder;

    private string TokenPath => Path.Combine(_folder, TokenFileName);
    private string StatePath => Path.Combine(_folder, StateFileName);

    /// <summary>
    /// Unlike LoadState, this treats an unreadable file as an error rather than an empty result, so
    /// the caller can tell a locked file from having no licence.
    /// </summary>
    public string? LoadToken()
    {
        string? text = ReadText(TokenPath, out Exception? error);
        if (error is not null)
            throw new LicenceFileUnreadableException(
                "The licence file couldn't be read (another program may be using it): " + error.Message,
                error);
        // Whitespace-only content counts as no token. Trimming removes the newline that SaveToken
        // appends, so a saved token loads back unchanged.
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    public void SaveToken(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        WriteAtomically(TokenPath, token.Trim() + "\n");
    }

    public void DeleteToken()
    {
        try
        {
            // File.Delete doesn't throw for a missing file, so only a missing folder needs
            // catching. An error from a locked file reaches the caller.
            File.Delete(TokenPath);
        }
        catch (DirectoryNotFoundException)
        {
            // no folder → already absent
        }
    }

    public LicenceLocalState LoadState()
    {
        // Read errors are discarded here, so an unreadable state file is treated like an absent
        // one.
        string? text = ReadText(StatePath, out _);
        if (string.IsNullOrWhiteSpace(text))
            return LicenceLocalState.Empty;

        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return LicenceLocalState.Empty;

            var state = new LicenceLocalState(
                ReadTime(root, LastRefreshOkName),
                ReadTime(root, LastAttemptName),
                ReadTime(root, HighWaterName) ?? DateTimeOffset.MinValue,
                ReadString(root, LastServerMessageName));

            // The EULA pair belongs together: a version with no timestamp is unusable, so it's
            // discarded whole and the next launch simply asks again.
            string? eulaVersion = ReadString(root, EulaVersionName);
            // An empty or non-string version skips the timestamp read. If either half is missing
            // or unparseable, Eula ends up null.
            var eulaAcceptedAt = eulaVersion is { Length: > 0 }
                ? ReadTime(root, EulaAcceptedName)
                : null;
            state = state with { Eula = eulaAcceptedAt is { } acceptedAt
                ? new EulaAcceptance(eulaVersion!, acceptedAt)
                : null };

            return state;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Malformed JSON or an unexpected value shape gives the empty state instead of an
            // exception.
            return LicenceLocalState.Empty;
        }
    }

    public void SaveState(LicenceLocalState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Read-merge-write so a field this version doesn't know about (written by a later
        // build) survives. Wholly unrecognised content falls back to a plain write.
        using JsonDocument? current = ReadStateDocument();
        string payload;
        try
        {
            payload = FormatState(state, current?.RootElement);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // If carrying over the old properties fails, only the in-memory state is written and
            // the old file's extra content is dropped.
            payload = FormatState(state, null);
        }
        WriteAtomically(StatePath, payload);
    }

    private static string FormatState(LicenceLocalState state, JsonElement? existing)
    {
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            json.WriteStartObject();
            WriteTime(json, LastRefreshOkName, state.LastRefreshOk);
            WriteTime(json, LastAttemptName, state.LastAttempt);
            WriteTime(json, HighWaterName,
                state.HighWater == DateTimeOffset.MinValue ? null : state.HighWater);
            if (state.LastServerMessage is null)
                json.WriteNull(LastServerMessageName);
            else
                json.WriteString(LastServerMessageName, state.LastServerMessage);

            var written = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
            {
                LastRefreshOkName,
                LastAttemptName,
                HighWaterName,
                LastServerMessageName,
            };
            if (state.Eula is { } eula)
            {
                json.WriteString(EulaVersionName, eula.Version);
                WriteTime(json, EulaAcceptedName, eula.AcceptedAt);
                written.Add(EulaVersionName);
                written.Add(EulaAcceptedName);
            }

            if (existing is { ValueKind: JsonValueKind.Object } unknown)
            {
                foreach (JsonProperty property in unknown.EnumerateObject())
                {
                    // written.Add is false for a name already emitted. The in-memory value
                    // therefore wins over the old file's value, and each remaining property is
                    // copied once, in stored order.
                    if (written.Add(property.Name))
                        property.WriteTo(json);
                }
            }
            json.WriteEndObject();
        }
        // The writer produces UTF-8 bytes, which are decoded to text here. WriteAtomically
        // re-encodes that text without a BOM.
        return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    private JsonDocument? ReadStateDocument()
    {
        string? text = ReadText(StatePath, out _);
        if (string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            return JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? ReadString(JsonElement root, string name)
        => root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only string values that parse under the invariant culture count. A number, a null or
    /// malformed text gives null rather than an exception.
    /// </summary>
    private static DateTimeOffset? ReadTime(JsonElement root, string name)
        => root.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(value.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTimeOffset time)
                ? time
                : null;

    private static void WriteTime(Utf8JsonWriter json, string name, DateTimeOffset? value)
    {
        // Times are converted to UTC first, so 10:00 at +02:00 is stored as 08:00 with a +00:00
        // offset. The "O" format keeps full precision for ReadTime's round-trip parse.
        if (value is { } time)
            json.WriteString(name, time.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        else
            json.WriteNull(name);
    }

    /// Reads the whole file. A missing file or folder gives null; a file that is briefly
    /// inaccessible (for instance just replaced) is retried a few times before the error is
    /// handed back.
    private static string? ReadText(string path, out Exception? error)
    {
        error = null;
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // Sharing ReadWrite and Delete lets the read proceed while another process has the
                // file open or is replacing it.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                return reader.ReadToEnd();
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException)
            {
                // There are three attempts in all, with sleeps of 20 ms and then 40 ms between
                // them. The third failure is handed back through error with null text.
                if (attempt >= 3)
                {
                    error = ex;
                    return null;
                }
                Thread.Sleep(20 * attempt);
            }
        }
    }

    /// Temp file in the same folder, then an atomic move (overwrite). Retried briefly when
    /// another process holds the target, then propagated.
    private void WriteAtomically(string path, string text)
    {
        Directory.CreateDirectory(_folder);
        // The GUID keeps concurrent writers from colliding. Keeping the temp file in the target's
        // folder makes the move a rename within one volume.
        string temp = Path.Combine(_folder, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text));
                // Forcing the bytes to disk before the move means the target is never replaced by
                // a file whose content hasn't been written.
                stream.Flush(flushToDisk: true);
            }
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    File.Move(temp, path, overwrite: true);
                    break;
                }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 3)
                {
                    Thread.Sleep(20 * attempt);
                }
            }
        }
        catch
        {
            // Any failure, whether writing or moving, removes the temp file before rethrowing. A
            // failing delete is ignored so the original exception still propagates.
            try { File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best-effort cleanup */ }
            throw;
        }
    }
}
