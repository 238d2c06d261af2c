/*
 * Holds the Split & Name options stored in the project JSON: which outputs to write (per-split
 * PDFs, one combined PDF, a portfolio), their filename stems, and whether titles become names. The
 * naming version is split across two properties so that reading and writing differ: whatever
 * number the file holds is kept in NamesVersionRead, while serialization always writes the current
 * AutomaticNamesVersion.
 */
using System.Text.Json.Serialization;

namespace SelsaRel.Core.Export;

/// <summary>The Split &amp; Name deliverable (ADR-0009): copy each source document to the output folder under a globally unique name built from its Split fields.</summary>
public sealed class SplitNameSettings
{
    /// <summary>The naming version this build writes.</summary>
    public const int AutomaticNamesVersion = 1;

    /// <summary>The naming version read from the project file; never written (that's NamesVersion).</summary>
    [JsonIgnore]
    public int NamesVersionRead { get; private set; }

    /// <summary>
    /// JsonInclude lets the serializer reach this internal property. The getter ignores what was
    /// read, so a project loaded with version 0 is saved back as 1, and the setter only records the
    /// incoming value.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("NamesVersion")]
    internal int NamesVersion { get => AutomaticNamesVersion; set => NamesVersionRead = value; }

    /// <summary>The naming layout; flat unless set.</summary>
    public SplitNameLayout Layout { get; set; }

    /// <summary>Write the concatenation of each split's retained pages into <see cref="CombinedFileName"/>.</summary>
    public bool WriteCombinedPdf { get; set; }

    /// <summary>Write one PDF portfolio at <see cref="PortfolioFileName"/>.</summary>
    public bool WritePortfolio { get; set; }

    /// <summary>
    /// Write the per-split PDFs (each split's retained pages). When off with a combined PDF turned on,
    /// only that combined file is written — no per-split copies. (ADR-0009 amendment)
    /// </summary>
    public bool WriteDocumentPdfs { get; set; } = true;

    /// <summary>Filename stem for the combined PDF when <see cref="WriteCombinedPdf"/> is on.</summary>
    public string CombinedFileName { get; set; } = "";

    /// <summary>Filename stem for the portfolio when <see cref="WritePortfolio"/> is on.</summary>
    public string PortfolioFileName { get; set; } = "";

    /// <summary>Name the output file from its Title section. On by default.</summary>
    public bool TitleIsName { get; set; } = true;
}
