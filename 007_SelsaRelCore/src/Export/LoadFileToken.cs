namespace SelsaRel.Core.Export;

/// <summary>
/// The kinds of <see cref="LoadFileTokens.All"/>, each named as its token without underscores
/// (<c>FAMILY_PAGE_COUNT</c> → <see cref="FamilyPageCount"/>); <see cref="BegDoc"/> is the default
/// a literal segment carries.
/// </summary>
public enum LoadFileToken
{
    BegDoc = 0,
    EndDoc,
    DocId,
    BegAttach,
    EndAttach,
    ParentId,
    AttachIds,
    PageCount,
    AttachCount,
    FamilyPageCount,
    DocType,
    DocNumber,
    FamilyNumber,
    Custodian,
    SourceFile,
    SourcePath,
    SourcePages,
    PdfPath,
    TextPath,
    Volume,
    Flagged,
    Notes,
    Title,
    PdfTitle,
    PdfAuthor,
    PdfSubject,
    PdfKeywords,
    PdfCreator,
    PdfProducer,
    PdfCreated,
    PdfModified,
    FileCreated,
    FileModified,
    FileSize,
    Md5,
    Sha1,
}
