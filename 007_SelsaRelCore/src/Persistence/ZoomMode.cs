namespace SelsaRel.Core.Persistence;

/// <summary>How the viewer sizes a page.</summary>
public enum ZoomMode
{
    FitPage,
    FitWidth,
    Custom,
}
