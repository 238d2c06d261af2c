/*
 * Works out the review window's opening size in device independent pixels. The remembered size is
 * used only when both sides pass IsUsable. Otherwise the window takes a share of the work area, no
 * smaller than the XAML design size. Either way the result is clamped between the minimum and the
 * work area less the margin.
 */
namespace SelsaRel.App.Dialogs;

/// <summary>
/// What the bookmark review window opens at: the size remembered from the previous open, or a default share
/// of its screen.
/// </summary>
public static class BookmarkWindowSize
{
    /// <summary>Share of the work area the window takes by default, each way.</summary>
    public const double WidthShare = 0.7;
    public const double HeightShare = 0.85;

    /// <summary>The XAML design size.</summary>
    public const double DesignWidth = 960;
    public const double DesignHeight = 680;

    public const double MinWidth = 680;
    public const double MinHeight = 440;

    /// <summary>A window never fills its work area edge to edge: leave a visible border of desktop.</summary>
    public const double Margin = 32;

    /// <summary>
    /// The remembered size when it's usable, otherwise the default share of the work area; bounded by the
    /// minimum and by the work area less <see cref="Margin"/> either way.
    /// </summary>
    public static (double Width, double Height) Choose(double workWidth, double workHeight, double savedWidth, double savedHeight)
    {
        // Max keeps the upper bound at or above the minimum on small screens, since Math.Clamp
        // throws when min exceeds max.
        var maxWidth = Math.Max(MinWidth, workWidth - Margin);
        var maxHeight = Math.Max(MinHeight, workHeight - Margin);

        // Both come from the remembered size, or both are defaults; never one of each.
        var remembered = IsUsable(savedWidth) && IsUsable(savedHeight);
        // Example on a 1920 × 1080 work area: defaults give max(960, 1344) × max(680, 918) = 1344
        // × 918; a saved 3000 × 500 clamps to 1888 × 500.
        var width = remembered ? savedWidth : Math.Max(DesignWidth, Math.Round(workWidth * WidthShare));
        var height = remembered ? savedHeight : Math.Max(DesignHeight, Math.Round(workHeight * HeightShare));

        // On a 1280 × 720 area the design floor of 960 × 680 fits within the 1248 × 688 bound and
        // is kept.
        return (Math.Clamp(width, MinWidth, maxWidth), Math.Clamp(height, MinHeight, maxHeight));
    }

    /// <summary>Only plausible window sizes count.</summary>
    public static bool IsUsable(double size) => double.IsFinite(size) && size is >= 100 and < 100000;
}
