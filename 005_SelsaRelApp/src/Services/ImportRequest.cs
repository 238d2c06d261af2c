namespace SelsaRel.App.Services;

/// <summary>
/// A request to pull source material into the catalogue.
/// </summary>
/// <param name="Files">The PDFs to read.</param>
/// <param name="BreakAtEachFile">Close one document and start the next at every file.</param>
/// <param name="Custodian">
/// Where the material came from when it arrived from a single source. Empty means there is no
/// common source.
/// </param>
public sealed record ImportRequest(
    IReadOnlyList<string> Files,
    bool BreakAtEachFile,
    string Custodian);

/// <summary>What to do about a source that is no longer where it was found.</summary>
public sealed record MissingSourceChoice(MissingSourceAction Action, string? Path = null);

/// <summary>
/// The rules the automatic unitizing applies; every rule is on by default.
/// </summary>
/// <param name="TopLevelStartsDocuments">Every top-level entry opens a new document.</param>
/// <param name="SecondLevelStartsAttachments">
/// A second-level entry opens an attachment of the document above it.
/// </param>
/// <param name="UseTitlesAsDocumentTitles">
/// An entry's title becomes the document's title.
/// </param>
public sealed record AutoUnitizeOptions(
    bool TopLevelStartsDocuments = true,
    bool SecondLevelStartsAttachments = true,
    bool UseTitlesAsDocumentTitles = true);
