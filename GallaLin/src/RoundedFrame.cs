/*
 * Clips a Border to a rounded rectangle of its current size while the attached Enabled property is
 * true. Turning it on subscribes to SizeChanged and applies the clip at once. Turning it off
 * unsubscribes and clears the clip. Elements other than Border are ignored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GallaLin
{
    /// <summary>
    /// Подгоняет прямоугольную геометрию прикрепленной рамки
    /// под округлые углы рамки.
    /// </summary>
    internal static class RoundedFrame
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached(
                "Enabled",
                typeof(bool),
                typeof(RoundedFrame),
                new PropertyMetadata(false, Changed));
        public static bool GetEnabled(DependencyObject element) =>
            (bool)element.GetValue(EnabledProperty);
        public static void SetEnabled(DependencyObject element, bool value) =>
            element.SetValue(EnabledProperty, value);
        /// <summary>
        /// The callback runs only when the value actually changes, so setting true twice does not
        /// add a second SizeChanged handler.
        /// </summary>
        private static void Changed(DependencyObject element,
            DependencyPropertyChangedEventArgs e)
        {
            if (element is not Border border) return;
            if ((bool)e.NewValue)
            {
                border.SizeChanged += SizeChanged;
                Update(border);
            }
            else
            {
                border.SizeChanged -= SizeChanged;
                border.ClearValue(UIElement.ClipProperty);
            }
        }
        private static void SizeChanged(object sender, SizeChangedEventArgs e)
            => Update((Border)sender);
        private static void Update(Border border)
        {
            // Only CornerRadius.TopLeft is read and used for both radii, so all four corners share
            // that radius. Sizes are clamped at 0, and the geometry is frozen because it never
            // changes after creation.
            var clip = new RectangleGeometry(
                new Rect(0, 0,
                    Math.Max(0, border.ActualWidth),
                    Math.Max(0, border.ActualHeight)),
                border.CornerRadius.TopLeft,
                border.CornerRadius.TopLeft);
            clip.Freeze();
            border.Clip = clip;
        }
    }
}
