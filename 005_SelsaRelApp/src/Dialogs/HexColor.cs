/*
 * Colours typed as #RRGGBB. Normalize tidies what was typed (spaces, a missing #, lower case) so
 * equal colours compare equal, and TryParse tells whether the result is a colour at all.
 */
using System.Globalization;

namespace SelsaRel.App.Dialogs;

/// <summary>The #RRGGBB colours of stamps and endorsements.</summary>
public static class HexColor
{
    /// <summary>The text trimmed and upper-cased, with a leading # added to six bare hex digits; null reads as empty.</summary>
    public static string Normalize(string? value)
    {
        var text = (value ?? "").Trim().ToUpperInvariant();
        return text.Length == 6 && int.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _) ? "#" + text : text;
    }

    /// <summary>The colour as 0xRRGGBB; false unless the text is # and six hex digits.</summary>
    public static bool TryParse(string? value, out int rgb)
    {
        rgb = 0;
        return value is { Length: 7 } && value[0] == '#' && value.Skip(1).All(char.IsAsciiHexDigit)
            && int.TryParse(value.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb);
    }
}
