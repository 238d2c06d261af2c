/*
 * Holds the options for the page stamp of a numbering schema: whether it is drawn, and its
 * position, font size, margin, weight, background and color.
 */
using SelsaRel.Core.Model;

namespace SelsaRel.Core.Numbering;

public sealed class StampSettings
{
    public bool Enabled { get; set; } = true;
    public StampPosition Position { get; set; }
    public float FontSize { get; set; } = 10;
    public float MarginPt { get; set; } = 18;
    public bool Bold { get; set; }
    public bool WhiteBackground { get; set; } = true;
    public string Color { get; set; } = "#000000";
}
