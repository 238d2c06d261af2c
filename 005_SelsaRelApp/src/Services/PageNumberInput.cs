namespace SelsaRel.App.Services;

/// <summary>Reads a page number typed by the user.</summary>
public static class PageNumberInput
{
    /// <summary>
    /// The page index for a 1-based page number typed in <paramref name="text"/> (surrounding
    /// spaces and the culture's thousands separators allowed); false when it isn't a page of
    /// <paramref name="pageCount"/>.
    /// </summary>
    public static bool TryParse(string? text, int pageCount, out int pageIndex)
    {
        pageIndex = -1;
        if (!int.TryParse(text?.Trim(), System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out int number)
            || number < 1 || number > pageCount)
            return false;
        pageIndex = number - 1;
        return true;
    }
}
