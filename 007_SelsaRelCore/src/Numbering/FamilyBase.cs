namespace SelsaRel.Core.Numbering;

/// <summary>
/// The number a family is built on: <see cref="Overlay"/> gives each family the next number,
/// <see cref="FirstPageBates"/> the production ordinal of its first page.
/// </summary>
public enum FamilyBase
{
    Overlay = 0,
    FirstPageBates,
}
