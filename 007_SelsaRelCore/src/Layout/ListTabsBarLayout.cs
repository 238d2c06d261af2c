/*
 * Decides from widths alone whether the tabs bar shows its labels and whether it draws its
 * chevron.
 */
namespace SelsaRel.Core.Layout;

/// <summary>
/// How the grids' tabs bar fits at a given width: whether the labels show and whether
/// the chevron is drawn.
/// </summary>
public static class ListTabsBarLayout
{
    /// <summary>
    /// Room the labels take beyond the buttons.
    /// </summary>
    public const double LabelsWidth = 200;

    /// <summary>
    /// Room the chevron needs beyond the buttons.
    /// </summary>
    public const double CountsWidth = 320;

    /// <summary>
    /// Whether the labels show and whether the chevron is drawn. Labels show only when
    /// the buttons are wanted and the bar holds the buttons plus the labels; the chevron
    /// is drawn when the room left after any wanted buttons is wide enough for it.
    /// </summary>
    public static (bool Labels, bool Chevron) Fit(
        double barWidth, double buttonsWidth, bool buttonsWanted)
    {
        // Buttons that are not wanted take no room, so the full bar width counts towards the
        // chevron.
        var wanted = buttonsWanted ? buttonsWidth : 0;
        // Example: a bar of 450 with wanted buttons of 150 shows labels (450 >= 350) but no
        // chevron (300 < 320). With the buttons not wanted, it shows no labels but does draw the
        // chevron (450 >= 320).
        return (
            buttonsWanted && barWidth >= LabelsWidth + wanted,
            barWidth - wanted >= CountsWidth);
    }
}
