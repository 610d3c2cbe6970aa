/*
 * Lays out children left to right in one row. The panel is as tall as its tallest child, and
 * children are clipped to the width still left.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DrateMex.Net.Client.Controls
{
    public class ToolbarPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            var resultSize = new Size();
            foreach (UIElement child in InternalChildren) {
                child.Measure(availableSize);
                resultSize.Width += child.DesiredSize.Width;
                resultSize.Height = Math.Max(resultSize.Height, child.DesiredSize.Height);
                // Each later child is measured against the width that is still free, and that
                // width never goes below zero.
                availableSize.Width -= child.DesiredSize.Width;
                if (availableSize.Width < 0)
                    availableSize.Width = 0;
            }
            return resultSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var r = new Rect(finalSize);
            var x = r.X;
            var width = finalSize.Width;
            foreach (UIElement child in InternalChildren) {
                // Clamps each child to the remaining width: with a final width of 100 and desired
                // widths of 60 and 70, the children get 60 and 40.
                var childWidth = Math.Min(width, child.DesiredSize.Width);
                child.Arrange(new Rect(x, 0, childWidth, Math.Min(child.DesiredSize.Height, finalSize.Height)));
                x += childWidth;
                width -= childWidth;
            }
            return finalSize;
        }
    }
}
