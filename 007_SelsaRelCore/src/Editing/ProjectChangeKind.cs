namespace SelsaRel.Core.Editing;

/// <summary>What a <see cref="ProjectChangedEventArgs"/> reports: page states edited, sources added
/// or removed, settings changed, or the whole project replaced.</summary>
public enum ProjectChangeKind
{
    Pages,
    Structure,
    Settings,
    Reset,
}
