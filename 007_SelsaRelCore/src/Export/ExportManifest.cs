using System.Collections.Generic;
using SelsaRel.Core.Model;

namespace SelsaRel.Core.Export;

/// <summary>
/// One page of the export: the source file it comes from, its index within that
/// source, how many quarter turns it is rotated, and the stamps printed on it.
/// </summary>
public sealed record ProductionPage(
    int SourceId, string SourcePath, int SourcePageIndex, int QuarterTurns,
    IReadOnlyList<PageStamp> Stamps);

/// <summary>
/// One rendered stamp band: its text, where it prints, and the numbers the band is
/// drawn with.
/// </summary>
public sealed record PageStamp(
    string Text, StampPosition Position, float FontSize, float MarginPt, bool Bold,
    bool WhiteBackground, uint ColorRgb);
