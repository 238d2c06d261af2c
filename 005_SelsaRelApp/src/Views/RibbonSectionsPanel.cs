/*
 * Measures every section twice when the width is bounded. The first pass has no limit and gives
 * each section's natural width. RibbonLayout.Split then turns those widths, the available width
 * and a per-count minimum into the final widths, and a second pass re-measures each section at its
 * share. The widths are kept in _widths so ArrangeOverride places the sections with the same
 * numbers the measure pass used.
 */
using System.Windows;
using System.Windows.Controls;
using SelsaRel.App.Services;

namespace SelsaRel.App.Views;

/// <summary>
/// Lays out the ribbon sections of one tab side by side: each section measures to its content
/// width, and when the available width is bounded, <see cref="RibbonLayout.Split"/> decides the
/// width of each section. The first section stays at the left; the others are packed against the
/// right edge without overlapping it.
/// </summary>
public sealed class RibbonSectionsPanel : Panel
{
	// Per-child widths from the latest measure pass; children past the array fall back to their
	// desired width.
	private double[] _widths = [];

	protected override Size MeasureOverride(Size availableSize)
	{
		UIElementCollection children = InternalChildren;
		int count = children.Count;
		// With no children there is nothing to place, and the cached widths are reset so a later
		// arrange does not index stale entries.
		if (count == 0)
		{
			_widths = [];
			return default;
		}

		// Natural (unconstrained) widths decide whether anything has to share.
		double[] natural = new double[count];
		for (int index = 0; index < count; index++)
		{
			children[index].Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			natural[index] = children[index].DesiredSize.Width;
		}

		double height = 0;
		// An unbounded width keeps each section at its natural size.
		if (double.IsInfinity(availableSize.Width) || double.IsNaN(availableSize.Width))
		{
			_widths = natural;
			for (int index = 0; index < count; index++)
			{
				height = Math.Max(height, children[index].DesiredSize.Height);
			}

			return new Size(natural.Sum(), height);
		}

		// Split takes the widths as a whole. The per-child loop below relies on it returning one
		// entry per child.
		_widths = RibbonLayout.Split(availableSize.Width, natural, RibbonLayout.MinimumsFor(count));
		for (int index = 0; index < count; index++)
		{
			// Re-measuring at the assigned width lets a narrowed section report the height it
			// needs at that width, so the panel height follows the tallest section after sharing.
			children[index].Measure(new Size(_widths[index], double.PositiveInfinity));
			height = Math.Max(height, children[index].DesiredSize.Height);
		}

		return new Size(_widths.Sum(), height);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		UIElementCollection children = InternalChildren;
		// Fall back to the desired width if a child was never measured into this pass.
		double Width(int index) => index < _widths.Length ? _widths[index] : children[index].DesiredSize.Width;

		int count = children.Count;
		if (count == 0)
		{
			return finalSize;
		}

		// The first section keeps its own width at the left; the remaining sections are packed
		// against the right edge, but never start before the first section ends.
		double firstWidth = Width(0);
		children[0].Arrange(new Rect(0, 0, firstWidth, finalSize.Height));

		double tail = 0;
		for (int index = 1; index < count; index++)
		{
			tail += Width(index);
		}

		// Example: a width of 500, a first section of 120 and a tail of 200 gives x = max(120,
		// 300) = 300, so the tail ends exactly at 500. With a tail of 450, x = max(120, 50) = 120:
		// the tail starts right after the first section and runs past the right edge instead of
		// overlapping it.
		double x = Math.Max(firstWidth, finalSize.Width - tail);
		for (int index = 1; index < count; index++)
		{
			double width = Width(index);
			children[index].Arrange(new Rect(x, 0, width, finalSize.Height));
			x += width;
		}

		return finalSize;
	}
}
