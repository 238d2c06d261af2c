namespace SelsaRel.Core.Persistence;

/// <summary>How the document map draws the project.</summary>
public enum MapDensity
{
    Thumbnails,
    Diagram,
}
