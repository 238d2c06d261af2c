/*
 * Holds the user's numbering options: prefix, start, padding and suffix for the base number;
 * separators and paddings for page, attachment and name suffixes; the numbering level; and the
 * stamp settings. Clone gives an independent copy with its own stamp object.
 */
using SelsaRel.Core.Model;

namespace SelsaRel.Core.Numbering;

public sealed class NumberingSchema
{
    /// <summary>
    /// Each new schema gets a fresh random id of 32 hex digits. Clone keeps that id, so a copy
    /// shares the original's id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Bates";
    public string Prefix { get; set; } = "ABC";
    public long StartNumber { get; set; } = 1;
    public int Padding { get; set; } = 7;
    public string Suffix { get; set; } = "";
    public bool IncludePageSuffix { get; set; } = true;
    public string PageSeparator { get; set; } = ".";
    public int PagePadding { get; set; } = 4;

    public int PageStartNumber { get; set; } = 1;
    public string AttachmentSeparator { get; set; } = "-";
    public int AttachmentPadding { get; set; } = 3;
    public bool BlankAttachRangeForStandalone { get; set; }
    public string NameTemplate { get; set; } = "{FILE}{SEQ}";
    public string NameSeparator { get; set; } = ".";
    public int NamePadding { get; set; } = 3;
    public string TitleSeparator { get; set; } = ".";

    public NumberingLevel Level { get; set; } = NumberingLevel.Page;

    public FamilyBase FamilyBase { get; set; }

    public bool SuffixParent { get; set; }

    public SourceNameStyle NameStyle { get; set; }

    public bool NumberSingleDocuments { get; set; }

    public SourceNameAttachments NameAttachments { get; set; }

    public StampSettings Stamp { get; set; } = new();

    /// <summary>
    /// These are the upper limits for start number and padding; the setters here do not enforce
    /// them.
    /// </summary>
    public const long MaxStartNumber = 999_999_999_999_999;
    public const int MaxPadding = 18;

    public static NumberingSchema CreateDefault()
    {
        // Restates the property defaults, so the result matches a plain new instance apart from
        // its id.
        return new NumberingSchema
        {
            Name = "Bates",
            Prefix = "ABC",
            StartNumber = 1,
            Padding = 7,
            Level = NumberingLevel.Page,
        };
    }

    public NumberingSchema Clone()
    {
        var copy = (NumberingSchema)MemberwiseClone();
        // MemberwiseClone copies the stamp reference, so the stamp is rebuilt to keep edits to the
        // copy from reaching the original.
        copy.Stamp = new StampSettings
        {
            Enabled = Stamp.Enabled,
            Position = Stamp.Position,
            FontSize = Stamp.FontSize,
            MarginPt = Stamp.MarginPt,
            Bold = Stamp.Bold,
            WhiteBackground = Stamp.WhiteBackground,
            Color = Stamp.Color,
        };
        return copy;
    }
}
