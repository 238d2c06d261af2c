namespace SelsaRel.Core.Persistence;

/// <summary>Where a window was last shown: its bounds in device pixels and whether it was maximized.</summary>
public sealed record WindowPlacement(int Left, int Top, int Width, int Height, bool Maximized);
