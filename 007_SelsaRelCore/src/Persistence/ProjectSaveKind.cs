namespace SelsaRel.Core.Persistence;

/// <summary>Who asked for a save: the person, or the periodic auto save.</summary>
public enum ProjectSaveKind
{
    Manual,
    Auto,
}
