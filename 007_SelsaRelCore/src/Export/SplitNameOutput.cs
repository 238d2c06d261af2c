namespace SelsaRel.Core.Export;

/// <summary>The Split &amp; Name outputs that take a name of their own.</summary>
public enum SplitNameOutput
{
    Combined = 0,
    Portfolio,
}
