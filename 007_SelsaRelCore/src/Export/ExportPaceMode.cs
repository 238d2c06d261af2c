namespace SelsaRel.Core.Export;

/// <summary>How fast an export runs: at full speed, or in the background at a reduced pace.</summary>
public enum ExportPaceMode
{
    FullSpeed = 0,
    Background,
}
