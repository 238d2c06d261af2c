namespace SelsaRel.Core.Numbering;

/// <summary>The ready-made numbering sets a schema can start from.</summary>
public enum NumberingPreset
{
    PageBates = 0,
    BateStampEachPage,
    BegDoc,
    DocumentPageSuffix,
    FamilyPlainParent,
    FamilyEscanIt,
    FamilyCaldaBex,
    FileNameSequence,
    FileNameTitle,
}
