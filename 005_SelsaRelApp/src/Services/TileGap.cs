namespace SelsaRel.App.Services;

/// <summary>What separates a document-map tile from the one before it (<see cref="DocumentMapLayout.GapOf"/>).</summary>
public enum TileGap
{
    /// <summary>Nothing: the tile opens its row and its family.</summary>
    None = 0,

    /// <summary>The next attachment of the same family, in the same row.</summary>
    Attachment,

    /// <summary>A family's attachments carried on into a new, indented row.</summary>
    Continuation,

    /// <summary>A new family in the same row.</summary>
    Family,
}
