/*
 * Licence keys as the user types them: UNZR followed by four groups of five characters from the
 * Crockford alphabet. TryNormalize accepts any case, spacing and dashes and gives the one canonical
 * spelling; Hash and Last4 name a key without revealing it.
 */
using System.Security.Cryptography;
using System.Text;

namespace SelsaRel.Licensing;

public static class LicenceKey
{
    private const string Prefix = "UNZR";
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int GroupLength = 5;
    private const int Groups = 4;

    /// <summary>
    /// Upper-cases the input and drops whitespace and dashes; true when what is left is the prefix
    /// and twenty key characters, given back as UNZR-XXXXX-XXXXX-XXXXX-XXXXX.
    /// </summary>
    public static bool TryNormalize(string? input, out string normalized)
    {
        normalized = "";
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var compact = new StringBuilder(input.Length);
        foreach (var ch in input)
        {
            if (!char.IsWhiteSpace(ch) && ch != '-')
            {
                compact.Append(char.ToUpperInvariant(ch));
            }
        }

        var text = compact.ToString();
        if (text.Length != Prefix.Length + Groups * GroupLength
            || !text.StartsWith(Prefix, StringComparison.Ordinal)
            || text.AsSpan(Prefix.Length).ContainsAnyExcept(Alphabet))
        {
            return false;
        }

        var key = new StringBuilder(Prefix);
        for (var group = 0; group < Groups; group++)
        {
            key.Append('-').Append(text, Prefix.Length + group * GroupLength, GroupLength);
        }

        normalized = key.ToString();
        return true;
    }

    /// <summary>The key's SHA-256 in base32 (A-Z, 2-7), cut to 26 characters.</summary>
    internal static string Hash(string normalizedKey)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes($"selsarel/key/v1\n{normalizedKey}"));
        return LicenceEncoding.Base32(digest, "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567")[..26];
    }

    /// <summary>The last four key characters, which the user recognises the key by.</summary>
    internal static string Last4(string normalizedKey) => normalizedKey[^4..];
}
