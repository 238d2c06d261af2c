namespace SelsaRel.Core.Export;

/// <summary>Which Opticon rows of a multi-page document carry its image path: the first row only, or every row.</summary>
public enum OptMultiPageStyle
{
    FirstOnly = 0,
    AllPages,
}
