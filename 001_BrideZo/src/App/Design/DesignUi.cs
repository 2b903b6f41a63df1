/*
 * Small shared factories for frozen WPF objects: drop shadows, solid brushes and a themed chevron
 * shape. Freezing makes each effect and brush read-only, so one instance can be reused across
 * elements and threads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace BrideZo.App.Design
{
    internal static class DesignUi
    {
        /// <summary>
        /// The radius argument is half the blur radius. A Direction of 270 degrees casts the shadow
        /// straight down by y DIPs, in black unless a colour is given.
        /// </summary>
        public static DropShadowEffect Shadow(double opacity, double radius, double y, Color? color = null)
        {
            var effect = new DropShadowEffect
            {
                Color = color ?? Colors.Black,
                Opacity = opacity,
                BlurRadius = radius * 2,
                ShadowDepth = y,
                Direction = 270,
            };
            effect.Freeze();
            return effect;
        }

        public static SolidColorBrush Brush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Arguments run alpha first, then red, green and blue.
        /// </summary>
        public static SolidColorBrush Brush(byte a, byte r, byte g, byte b) =>
            Brush(Color.FromArgb(a, r, g, b));

        /// <summary>An indigo brush at the given opacity.</summary>
        public static SolidColorBrush Indigo(double opacity) =>
            Brush(Color.FromArgb((byte)Math.Round(opacity * 255), 79, 70, 229));

        /// <summary>The 10 by 6 downward chevron.</summary>
        public static Path Chevron(string brushKey, double thickness)
        {
            // The stroke comes from a resource key, so the chevron recolours when that resource
            // changes. It ignores hit testing, so clicks reach the element beneath it, and any
            // render transform, such as a rotation, pivots about its centre.
            var path = new Path
            {
                Data = Geometry.Parse("M0.8,0.8 L5,5.2 L9.2,0.8"),
                Width = 10,
                Height = 6,
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                IsHitTestVisible = false,
            };
            path.SetResourceReference(Shape.StrokeProperty, brushKey);
            return path;
        }
    }
}
