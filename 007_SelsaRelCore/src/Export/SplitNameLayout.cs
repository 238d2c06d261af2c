namespace SelsaRel.Core.Export;

/// <summary>Where a Split &amp; Name export puts the documents: all in the output folder, or one folder per imported PDF.</summary>
public enum SplitNameLayout
{
    Flat = 0,
    FolderPerSource,
}
