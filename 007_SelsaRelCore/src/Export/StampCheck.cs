namespace SelsaRel.Core.Export;

/// <summary>Which pages a Bates stamp's fit is checked on: every page, or only the pages at risk of not fitting.</summary>
public enum StampCheck
{
    EveryPage = 0,
    AtRiskPages,
}
