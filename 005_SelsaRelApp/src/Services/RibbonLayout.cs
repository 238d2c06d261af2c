/*
 * Computes widths for the ribbon's groups so that, when the window is too narrow for all of them
 * at natural size, each shrinks in proportion but not below a fixed minimum. MinimumsFor builds
 * the per-group minimums from the two constants. Split combines measured desired widths, those
 * minimums and the available width into one width per group. Both are pure functions with no
 * shared state, so a caller can rerun them on every resize.
 */
using System.Windows;

namespace SelsaRel.App.Services;

/// <summary>
/// Sizes the ribbon's two groups when the window is narrower than both of them fitted at once.
/// </summary>
/// <remarks>
/// <para>
/// A <see cref="System.Windows.Controls.Ribbon"/> widens a group a little at a time as the
/// window shrinks and, when the group no longer fits at all, folds it back into the single
/// collapsed button. With two content-sized groups and one winner-take-all space, that left a
/// long stretch of the window with an almost empty second group.
/// </para>
/// <para>
/// A group already shows its items at the narrowest width they tolerate -
/// <see cref="System.Windows.RibbonGroup.ItemWidthEqualsLargeImageWidth"/> is on - so giving a
/// group less than its natural width reduces nothing that could still be read. Where those
/// minimums add up to more than the ribbon is wide, this splits the space between them by width;
/// where they do fit, both groups keep their natural width and the ribbon is untouched.
/// </para>
/// </remarks>
public static class RibbonLayout
{
    /// <summary>
    /// The narrowest the Numbering group can be drawn, in device-independent pixels. Below this
    /// the ribbon has at least one item it cannot show in full, so there is nothing to reclaim.
    /// </summary>
    public const double NumberingMinimum = 320;

    /// <summary>
    /// The narrowest the Export group can be drawn. Below this even the large-image items are
    /// clipped, so there is nothing to reclaim.
    /// </summary>
    public const double ExportMinimum = 380;

    /// <summary>
    /// One shared array is returned for the two-group case instead of allocating on every call.
    /// Callers see it only as IReadOnlyList.
    /// </summary>
    private static readonly double[] Two = [NumberingMinimum, ExportMinimum];

    /// <summary>
    /// The narrowest each of <paramref name="count"/> groups can be drawn.
    /// </summary>
    /// <remarks>
    /// With two or more groups the last is Export and every other group is Numbering-sized. A
    /// single group gets the Numbering minimum.
    /// </remarks>
    public static IReadOnlyList<double> MinimumsFor(int count)
    {
        // Zero or negative counts give an empty list. Count 3 gives [320, 320, 380], and count 1
        // gives [320].
        if (count <= 0)
        {
            return [];
        }

        if (count == 2)
        {
            return Two;
        }

        double[] minimums = new double[count];
        Array.Fill(minimums, NumberingMinimum);
        if (count > 1)
        {
            minimums[^1] = ExportMinimum;
        }

        return minimums;
    }

    /// <summary>
    /// The widths the groups should be given: each one's own width if the ribbon has room for all
    /// of them, otherwise the ribbon's space divided between them by size, no group going under
    /// its <paramref name="minimum"/>.
    /// </summary>
    public static double[] Split(
        double available,
        IReadOnlyList<double> desired,
        IReadOnlyList<double> minimum)
    {
        ArgumentNullException.ThrowIfNull(desired);
        ArgumentNullException.ThrowIfNull(minimum);

        int count = desired.Count;
        double[] natural = new double[count];
        double[] floor = new double[count];

        double requested = 0;
        double required = 0;

        for (int i = 0; i < count; i++)
        {
            // NaN, infinite, zero or negative desired widths count as 0, so an unmeasured group
            // neither asks for space nor receives any.
            natural[i] = Usable(desired[i]);
            double below = i < minimum.Count ? minimum[i] : 0;

            // The floor never exceeds the natural width, so desired 300 with minimum 320 gives
            // floor 300. A missing, NaN or non-positive minimum means no floor.
            floor[i] = double.IsNaN(below) || below <= 0 ? 0 : Math.Min(natural[i], below);
            requested += natural[i];
            required += floor[i];
        }

        if (count == 0)
        {
            return natural;
        }

        // Unmeasured, infinite, or enough - leave the ribbon to lay out as it always has.
        if (double.IsNaN(available) || double.IsPositiveInfinity(available) || requested <= available)
        {
            return natural;
        }

        // Cannot fit everyone above their floor: every group gets just its floor.
        if (available <= required)
        {
            // The returned floors sum to required, which can be more than available.
            return floor;
        }

        // Apportion by size, but never below a floor. A group taking less than its proportional
        // share is frozen at its floor, and the rest re-apportioned across what remains - so the
        // loop only ever freezes a group and never undoes one, and count passes at most.
        double[] result = new double[count];
        bool[] frozen = new bool[count];
        double pool = available;

        double factor;
        bool stable;
        do
        {
            double live = 0;
            for (int i = 0; i < count; i++)
            {
                if (!frozen[i])
                {
                    live += natural[i];
                }
            }

            // When every group is frozen, live is 0 and factor is 0, and the pass finds nothing
            // new to freeze, so the loop ends.
            factor = live > 0 ? pool / live : 0;
            stable = true;

            for (int i = 0; i < count; i++)
            {
                // Each pass tests every group against the factor computed at its start. Any freeze
                // lowers the pool, so the pass repeats with a new factor for the rest.
                if (frozen[i] || natural[i] * factor >= floor[i])
                {
                    continue;
                }

                frozen[i] = true;
                result[i] = floor[i];
                pool -= floor[i];
                stable = false;
            }
        } while (!stable);

        for (int i = 0; i < count; i++)
        {
            if (!frozen[i])
            {
                // Unfrozen groups share the remaining pool by natural width, so the result sums to
                // available.
                result[i] = natural[i] * factor;
            }
        }

        return result;
    }

    private static double Usable(double width) => double.IsFinite(width) && width > 0 ? width : 0;
}
