/*
 * Builds the three built-in load-file profiles by name, each call returning a new profile that
 * callers can edit without affecting later ones. Relativity and Casepoint map the same tokens
 * under platform field names. Generic CSV also switches which outputs are produced.
 */
namespace SelsaRel.Core.Export;

/// <summary>
/// The built-in load-file profiles.
///
/// The Relativity and Casepoint presets use field names for those platforms; the Generic CSV
/// preset is a plain comma-separated layout.
/// </summary>
public static class LoadFilePresets
{
    /// <summary>
    /// Lists the names Create accepts; the match is exact and case-sensitive, and any other name
    /// throws ArgumentException.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } = ["Relativity", "Casepoint", "Generic CSV"];

    public static LoadFileProfile Create(string name) => name switch
    {
        "Relativity" => Relativity(),
        "Casepoint" => Casepoint(),
        "Generic CSV" => GenericCsv(),
        _ => throw new ArgumentException($"Unknown preset '{name}'.", nameof(name))
    };

    /// <summary>
    /// Only the name and fields are set, so output formats and UseBackslashes keep the profile's
    /// defaults. The Fields initializer adds to the collection the profile already holds, in the
    /// order listed.
    /// </summary>
    public static LoadFileProfile Relativity() => new()
    {
        Name = "Relativity",
        Fields =
        {
            new LoadFileField("BEGBATES", "{BEGDOC}"),
            new LoadFileField("ENDBATES", "{ENDDOC}"),
            new LoadFileField("BEGATTACH", "{BEGATTACH}"),
            new LoadFileField("ENDATTACH", "{ENDATTACH}"),
            new LoadFileField("PARENTBATES", "{PARENTID}"),
            new LoadFileField("ATTACHBATES", "{ATTACHIDS}"),
            new LoadFileField("PAGECOUNT", "{PAGECOUNT}"),
            new LoadFileField("CUSTODIAN", "{CUSTODIAN}"),
            new LoadFileField("SOURCEFILE", "{SOURCEFILE}"),
            new LoadFileField("NATIVEPATH", "{PDFPATH}"),
            new LoadFileField("TEXTPATH", "{TEXTPATH}"),
        }
    };

    /// <summary>
    /// The same eleven tokens in the same order as Relativity, under Casepoint field names.
    /// </summary>
    public static LoadFileProfile Casepoint() => new()
    {
        Name = "Casepoint",
        Fields =
        {
            new LoadFileField("BegDoc", "{BEGDOC}"),
            new LoadFileField("EndDoc", "{ENDDOC}"),
            new LoadFileField("BegAttach", "{BEGATTACH}"),
            new LoadFileField("EndAttach", "{ENDATTACH}"),
            new LoadFileField("ParentDocID", "{PARENTID}"),
            new LoadFileField("AttachDocIDs", "{ATTACHIDS}"),
            new LoadFileField("PageCount", "{PAGECOUNT}"),
            new LoadFileField("Custodian", "{CUSTODIAN}"),
            new LoadFileField("FileName", "{SOURCEFILE}"),
            new LoadFileField("NativeLink", "{PDFPATH}"),
            new LoadFileField("TextLink", "{TEXTPATH}"),
        }
    };

    /// <summary>
    /// Disables the .dat and .opt outputs and enables CSV, so this preset produces only a CSV, and
    /// sets UseBackslashes. Compared with the other two presets it adds DOCTYPE and SOURCEPAGES and
    /// omits TEXTPATH.
    /// </summary>
    public static LoadFileProfile GenericCsv() => new()
    {
        Name = "Generic CSV",
        Dat = new DatOptions { Enabled = false },
        Opt = new OptOptions { Enabled = false },
        Csv = new CsvOptions { Enabled = true },
        UseBackslashes = true,
        Fields =
        {
            new LoadFileField("BegDoc", "{BEGDOC}"),
            new LoadFileField("EndDoc", "{ENDDOC}"),
            new LoadFileField("BegAttach", "{BEGATTACH}"),
            new LoadFileField("EndAttach", "{ENDATTACH}"),
            new LoadFileField("DocType", "{DOCTYPE}"),
            new LoadFileField("ParentId", "{PARENTID}"),
            new LoadFileField("AttachIds", "{ATTACHIDS}"),
            new LoadFileField("PageCount", "{PAGECOUNT}"),
            new LoadFileField("Custodian", "{CUSTODIAN}"),
            new LoadFileField("SourceFile", "{SOURCEFILE}"),
            new LoadFileField("SourcePages", "{SOURCEPAGES}"),
            new LoadFileField("PdfPath", "{PDFPATH}"),
        }
    };
}
