namespace SelsaRel.Core.Persistence;

/// <summary>Where the page viewer sits: a dock column of the main window, or its own window.</summary>
public enum ViewerDockMode
{
    Right,
    Left,
    Floating,
}
