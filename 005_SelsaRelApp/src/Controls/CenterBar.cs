/*
 * A toolbar panel that measures every child at its natural width, then passes the first three
 * desired widths to CenterBarLayout.Arrange. That call returns one slot per child, and each child
 * fills its slot at the full bar height. A missing child counts as width 0 and is not arranged.
 * Changing IsMirrored re-runs only the arrange pass.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SelsaRel.Core.Layout;

namespace SelsaRel.App.Controls
{
    // lays out the first three children in a row, placed by CenterBarLayout.Arrange
    // IsMirrored is passed on to that layout
    public sealed class CenterBar : Panel
    {
        /// <summary>
        /// AffectsArrange makes a toggle re-run the arrange pass without a new measure, because the
        /// desired widths do not depend on this value.
        /// </summary>
        public static readonly DependencyProperty IsMirroredProperty = DependencyProperty.Register(
            nameof(IsMirrored), typeof(bool), typeof(CenterBar),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsArrange));

        // whether the layout is mirrored
        public bool IsMirrored
        {
            get => (bool)GetValue(IsMirroredProperty);
            set => SetValue(IsMirroredProperty, value);
        }

        // measure - layout phase 1
        // every child gets an unlimited width; the bar asks for their total width,
        // capped at the available width, and for the tallest child's height
        protected override Size MeasureOverride(Size availableSize)
        {
            // An unbounded width makes each child report its natural width; children of 80, 200
            // and 60 add up to 340.
            var wanted = new Size(double.PositiveInfinity, availableSize.Height);
            double childWidth = 0;
            double ourHeight = 0;

            foreach (UIElement child in InternalChildren)
            {
                child.Measure(wanted);
                childWidth += child.DesiredSize.Width;
                ourHeight = Math.Max(ourHeight, child.DesiredSize.Height);
            }

            // Children past the third are counted in the sum as well; 340 in an available width of
            // 300 asks for 300, and an unbounded width returns 340 as it is.
            return new Size(double.IsInfinity(availableSize.Width) ? childWidth : Math.Min(childWidth, availableSize.Width), ourHeight);
        }

        // arrange - layout phase 2
        // gives the three children their final positions and widths, as decided by CenterBarLayout.Arrange
        protected override Size ArrangeOverride(Size finalSize)
        {
            // With fewer than three children, Child returns null, Wanted gives 0 and the
            // null-conditional Arrange below skips that child.
            UIElement startChild = Child(0);
            UIElement centerChild = Child(1);
            UIElement endChild = Child(2);

            (BarSlot start, BarSlot center, BarSlot end) = CenterBarLayout.Arrange(
                finalSize.Width, Wanted(startChild), Wanted(centerChild), Wanted(endChild), IsMirrored);

            startChild?.Arrange(new Rect(start.X, 0, start.Width, finalSize.Height));
            centerChild?.Arrange(new Rect(center.X, 0, center.Width, finalSize.Height));
            endChild?.Arrange(new Rect(end.X, 0, end.Width, finalSize.Height));

            // children beyond the third get an empty rect
            for (int i = 3; i < InternalChildren.Count; i++)
                InternalChildren[i].Arrange(default);

            // The bar always takes the whole final size it was given.
            return finalSize;
        }

        private UIElement Child(int index) =>
            index < InternalChildren.Count ? InternalChildren[index] : null;

        private static double Wanted(UIElement child) => child?.DesiredSize.Width ?? 0;
    }
}
