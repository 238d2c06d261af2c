namespace SelsaRel.Core;

/// <summary>Parts of the product a build may offer or leave out.</summary>
public static class ProductFeatures
{
    /// <summary>Whether reviewers can keep a note on a page (the note editor, column and load-file
    /// token).</summary>
    public static bool PageNotes => true;
}
