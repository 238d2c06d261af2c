/*
 * The text encodings licensing uses: unpadded base64url for tokens and request codes, and base32
 * over a caller's alphabet for key hashes and machine ids.
 */
using System.Buffers.Text;

namespace SelsaRel.Licensing;

internal static class LicenceEncoding
{
    public static string Base64UrlEncode(byte[] bytes) => Base64Url.EncodeToString(bytes);

    /// <summary>False rather than an exception for text that isn't base64url.</summary>
    public static bool TryBase64UrlDecode(ReadOnlySpan<char> text, out byte[] bytes)
    {
        try
        {
            bytes = Base64Url.DecodeFromChars(text);
            return true;
        }
        catch (FormatException)
        {
            bytes = [];
            return false;
        }
    }

    /// <summary>
    /// Five bits per character, most significant first, with no padding; the last character holds
    /// the remaining bits shifted left. <paramref name="alphabet" /> names the 32 characters.
    /// </summary>
    public static string Base32(byte[] data, string alphabet)
    {
        var text = new System.Text.StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                text.Append(alphabet[(buffer >> bits) & 31]);
            }
        }

        if (bits > 0)
        {
            text.Append(alphabet[(buffer << (5 - bits)) & 31]);
        }

        return text.ToString();
    }
}
