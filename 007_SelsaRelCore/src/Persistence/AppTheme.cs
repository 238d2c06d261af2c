namespace SelsaRel.Core.Persistence;

/// <summary>The colour theme; <see cref="System"/> follows Windows.</summary>
public enum AppTheme
{
    System,
    Light,
    Dark,
}
