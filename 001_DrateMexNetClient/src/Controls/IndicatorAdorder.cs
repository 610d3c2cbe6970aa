/*
 * Overlays an element with an indeterminate progress bar shown only while the model's
 * IsAsyncOperationInProgress.Value is true. Its single visual child is a ContentPresenter holding
 * a Grid with the bar, and its size follows the adorned element's actual size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Controls
{
    //нужно для реализации isBusy
    public class IndicatorAdorder : Adorner
    {
        /// <summary>
        /// Holds just the presenter; VisualChildrenCount and GetVisualChild read from it so WPF
        /// sees the presenter as the only child.
        /// </summary>
        VisualCollection _visuals;
        ContentPresenter _contentPresenter;
        Grid _grid;

        public IndicatorAdorder(FrameworkElement adornedElement, object model)
            : base(adornedElement)
        {
            _visuals = new VisualCollection(this);
            _contentPresenter = new ContentPresenter();
            _visuals.Add(_contentPresenter);
            _grid = new Grid();
            _contentPresenter.Content = _grid;

            var b = new ProgressBar { IsIndeterminate = true, Width = 200, Height = 20 };
            b.Visibility = Visibility.Visible;

            adornedElement.SizeChanged += (s, a) =>
            {
                Height = adornedElement.ActualHeight;
                Width = adornedElement.ActualWidth;
            };
            // Copies the current size once, since the SizeChanged handler only runs on later
            // changes.
            Height = adornedElement.ActualHeight;
            Width = adornedElement.ActualWidth;
            // True maps to Visible and false to Hidden; if the path cannot be resolved on the
            // model, FallbackValue keeps the bar hidden.
            b.SetBinding(ProgressBar.VisibilityProperty, new Binding("IsAsyncOperationInProgress.Value") {
                Converter = new LambdaConverter<bool>(v => v ? Visibility.Visible : Visibility.Hidden, null),
                Mode = BindingMode.OneWay,
                FallbackValue = Visibility.Hidden,
                Source = model,
                BindsDirectlyToSource = true
            });
            _grid.Children.Add(b);
        }

        protected override int VisualChildrenCount => _visuals.Count;
        protected override Visual GetVisualChild(int index)
        {
            return _visuals[index];
        }
        protected override Size MeasureOverride(Size constraint)
        {
            // Takes all offered space; ArrangeOverride then stretches the presenter over the final
            // size.
            return constraint;
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            _contentPresenter.Arrange(new Rect(
                0,
                0,
                finalSize.Width,
                finalSize.Height));
            return _contentPresenter.RenderSize;
        }
    }
}
