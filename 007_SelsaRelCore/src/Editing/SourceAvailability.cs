namespace SelsaRel.Core.Editing;

/// <summary>Whether a source file's pages can be shown and produced.</summary>
public enum SourceAvailability
{
    Available,
    Unavailable,
    Incomplete,
}
