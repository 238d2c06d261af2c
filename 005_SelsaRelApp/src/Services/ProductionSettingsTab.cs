namespace SelsaRel.App.Services;

/// <summary>The Production settings window's tabs, and the Metadata section of Output, as places to open it at.</summary>
public enum ProductionSettingsTab
{
    Numbering = 0,
    Endorsements,
    LoadFiles,
    Fields,
    Output,
    Metadata,
    TextOcr,
}
