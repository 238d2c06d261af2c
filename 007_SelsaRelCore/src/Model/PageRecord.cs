/*
 * One page of the project: which source page it shows, and the reviewer's marks on it. Saved with
 * one-letter keys in the order ProjectState writes them, each left out while it holds its default.
 */
using System.Text.Json.Serialization;

namespace SelsaRel.Core.Model;

/// <summary>A page in production order.</summary>
public sealed class PageRecord
{
    [JsonPropertyName("s")]
    public int SourceId { get; set; }

    [JsonPropertyName("p")]
    public int SourcePageIndex { get; set; }

    [JsonPropertyName("b")]
    public BreakType Break { get; set; }

    [JsonPropertyName("r")]
    public int QuarterTurns { get; set; }

    [JsonPropertyName("x")]
    public bool Excluded { get; set; }

    [JsonPropertyName("f")]
    public bool Flagged { get; set; }

    [JsonPropertyName("n")]
    public string? Note { get; set; }

    [JsonPropertyName("t")]
    public string? Title { get; set; }

    [JsonPropertyName("v")]
    public bool Reviewed { get; set; }

    /// <summary>The undoable fields as one value; setting it leaves the note and review mark
    /// alone.</summary>
    [JsonIgnore]
    public PageState State
    {
        get => new(Break, QuarterTurns, Excluded, Flagged, Title);
        set => (Break, QuarterTurns, Excluded, Flagged, Title) = (value.Break, value.QuarterTurns, value.Excluded, value.Flagged, value.Title);
    }

    public PageRecord Clone() => (PageRecord)MemberwiseClone();
}
