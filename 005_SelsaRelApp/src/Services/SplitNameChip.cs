namespace SelsaRel.App.Services;

/// <summary>A chip's text, tooltip and screen-reader name, with its warning and muted states.</summary>
public sealed record SplitNameChip(string Text, string ToolTip, string AutomationName, bool IsWarning = false, bool IsMuted = false);
