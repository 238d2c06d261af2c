using System.Windows;

namespace SelsaRel.App.Services;

/// <summary>
///   What one attached display is, in virtual screen pixels.
/// </summary>
public sealed record MonitorInfo(
    nint Handle,
    Int32Rect WorkArea,
    double Scale,
    bool IsPrimary);
