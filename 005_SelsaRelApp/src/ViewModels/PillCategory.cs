namespace SelsaRel.App.ViewModels;

/// <summary>What a settings-bar pill is about, which sets its colour.</summary>
public enum PillCategory
{
    Numbering = 0,
    NumberingSet,
    Relationship,
    Output,
    TextOcr,
    Problem,
}
