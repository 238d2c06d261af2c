/*
 * Value-type record describing one page render: source, page index, quarter turns, size bounds,
 * and quality, which defaults to Full.
 */
namespace SelsaRel.Pdf;

public readonly record struct RenderRequest(
    int SourceId,
    int PageIndex,
    int QuarterTurns,
    int MaxWidth,
    int MaxHeight,
    RenderQuality Quality = RenderQuality.Full);
