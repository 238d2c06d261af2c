namespace SelsaRel.Core.Export;

/// <summary>
/// The metadata a publish pass applies to a newly created document (ADR 0012):
/// a plan computed by the caller before the new file is created.
/// <see cref="Scrub"/> first, then a non-null <see cref="Info"/> overlays the
/// Info dictionary key by key and a non-null <see cref="Xmp"/> is re-embedded,
/// so the new file carries exactly this state.
/// </summary>
/// <param name="Scrub">
/// True when the new document should be created from an empty PDF, carrying
/// neither the seed document's content nor any previous run's metadata.
/// </param>
/// <param name="Info">
/// Info-dictionary fields to overlay, or null to leave a scrubbed document's Info
/// dictionary absent (or, unscrubbed, untouched).
/// </param>
/// <param name="Xmp">XMP stream bytes to re-embed, or null to leave them unembedded.</param>
public sealed record PdfMetadataPlan(
    bool Scrub,
    IReadOnlyDictionary<string, string?>? Info,
    byte[]? Xmp)
{
    /// <summary>
    /// Bookmark tree to replay as outline items, depth-first with each depth's
    /// siblings adjacent and in source order (<see cref="PdfOutlineItem"/>), or
    /// null when the outline is not being migrated; carried on its own init
    /// setter so existing constructions keep their shape.
    /// </summary>
    public IReadOnlyList<PdfOutlineItem>? Outline { get; init; }
}

/// <summary>
/// One bookmark of the tree a publish pass replays (ADR 0018): depth-first with
/// each depth's siblings adjacent and in source order, so replay walks the list
/// with an open-item stack instead of carrying a child tree per node.
/// </summary>
/// <param name="Title">Outline item title; null or empty stays untitled.</param>
/// <param name="Level">Depth, zero for a top-level bookmark.</param>
/// <param name="PageIndex">
/// Zero-based page of the combined document the bookmark targets.
/// </param>
public sealed record PdfOutlineItem(
    string? Title,
    int Level,
    int PageIndex);
