namespace SelsaRel.Core.Model;

/// <summary>What a project produces: a numbered production, or named split documents.</summary>
public enum ProjectMode
{
    Production = 0,
    SplitName,
}
