/*
 * Licence tokens: UNZ1.<payload>.<signature>, both parts base64url. The payload is a JSON object
 * that names the signing key ("kid") and carries the claims; the signature is ES256 over the ASCII
 * text "UNZ1.<payload>". Find picks tokens out of a licence file or pasted text; Verify checks the
 * shape, then the key, then the signature, and reads the claims only from a signed payload.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelsaRel.Licensing;

internal static partial class LicenceToken
{
    public const string Prefix = "UNZ1.";

    [GeneratedRegex(@"UNZ1\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+")]
    private static partial Regex TokenPattern();

    /// <summary>Every token in the text, in order of appearance.</summary>
    public static IEnumerable<string> Find(string? text) =>
        string.IsNullOrEmpty(text) ? [] : TokenPattern().Matches(text).Select(match => match.Value);

    public static TokenCheck Verify(string token, LicenceKeyRing keys)
    {
        var parts = token.Trim().Split('.');
        if (parts.Length != 3 || parts[0] + "." != Prefix
            || !LicenceEncoding.TryBase64UrlDecode(parts[1], out var payload)
            || !LicenceEncoding.TryBase64UrlDecode(parts[2], out var signature))
        {
            return new TokenCheck(TokenProblem.Malformed, null);
        }

        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Text(root, "kid") is not { } keyId)
            {
                return new TokenCheck(TokenProblem.Malformed, null);
            }

            if (!keys.Contains(keyId))
            {
                return new TokenCheck(TokenProblem.UnknownKey, null);
            }

            if (!keys.Verify(keyId, Encoding.ASCII.GetBytes(Prefix + parts[1]), signature))
            {
                return new TokenCheck(TokenProblem.BadSignature, null);
            }

            var claims = ReadClaims(root);
            return new TokenCheck(claims is null ? TokenProblem.Malformed : TokenProblem.None, claims);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException or ArgumentOutOfRangeException)
        {
            return new TokenCheck(TokenProblem.Malformed, null);
        }
    }

    /// <summary>Null when a required claim is missing or of the wrong kind.</summary>
    private static LicenceClaims? ReadClaims(JsonElement root)
    {
        LicenceEdition? edition = Text(root, "edition") switch
        {
            "trial" => LicenceEdition.Trial,
            "pro" => LicenceEdition.Pro,
            _ => null,
        };
        if (Text(root, "lid") is not { } licenceId || Text(root, "key4") is not { } keyLast4
            || Text(root, "product") is not { } product || edition is null
            || Text(root, "mid") is not { } machineId || Text(root, "mname") is not { } machineName
            || Time(root, "iat") is not { } issuedAt
            || !root.TryGetProperty("major", out var major) || !root.TryGetProperty("seats", out var seats)
            || !root.TryGetProperty("offline", out var offline))
        {
            return null;
        }

        return new LicenceClaims(
            licenceId, keyLast4, product, edition.Value, major.GetInt32(), seats.GetInt32(), Text(root, "holder"),
            machineId, machineName, issuedAt, Time(root, "exp"), offline.GetBoolean(), Time(root, "lease"));
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>Unix seconds; null when absent or null.</summary>
    private static DateTimeOffset? Time(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? DateTimeOffset.FromUnixTimeSeconds(value.GetInt64())
            : null;
}
