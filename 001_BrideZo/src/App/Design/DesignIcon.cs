/*
 * Draws a named single-colour icon. It loads a bitmap from DesignIcons for the current size and
 * display scale, then uses it as an opacity mask over a square filled with the inherited
 * Foreground brush, so the shape takes the surrounding text colour. Changes to Name, Size and
 * Foreground redraw through property metadata, and a display scale change invalidates the visual
 * so a new bitmap is requested. Nothing is drawn for a non-positive size, a null brush, an empty
 * name or a null bitmap.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrideZo.App.Design
{
    /// <summary>Monochrome icon looked up by name and tinted with its foreground.
    /// Unknown/empty name renders nothing.</summary>
    [RuntimeNameProperty(nameof(XamlRuntimeName))]
    public class DesignIcon : FrameworkElement
    {
        /// <summary>
        /// Hides FrameworkElement.Name with the icon key; the element's own name is reached through
        /// XamlRuntimeName, which the RuntimeNameProperty attribute directs XAML naming to.
        /// </summary>
        public static readonly DependencyProperty NameProperty = DependencyProperty.Register(
            nameof(Name), typeof(string), typeof(DesignIcon),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
            nameof(Size), typeof(double), typeof(DesignIcon),
            new FrameworkPropertyMetadata(18.0, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// Shares and inherits the text foreground property, so an icon placed inside a button or
        /// text content takes that colour unless it is set directly.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty =
            TextElement.ForegroundProperty.AddOwner(typeof(DesignIcon),
                new FrameworkPropertyMetadata(SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

        public DesignIcon()
        {
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Fant);
            // Not hit-testable, so clicks pass through to the element beneath.
            IsHitTestVisible = false;
        }

        public string Name
        {
            get => (string)GetValue(NameProperty);
            set => SetValue(NameProperty, value);
        }

        public string XamlRuntimeName
        {
            get => base.Name;
            set => base.Name = value;
        }

        public double Size
        {
            get => (double)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }

        public Brush? Foreground
        {
            get => (Brush?)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // The desired size is always a Size-by-Size square whatever space is offered, and a
            // negative Size is clamped to 0.
            return new Size(Math.Max(0, Size), Math.Max(0, Size));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double size = Size;
            Brush? foreground = Foreground;
            if (size <= 0 || foreground == null || string.IsNullOrEmpty(Name)) return;

            // Passes the current scale factor along with the logical size; a null result means
            // nothing is drawn.
            BitmapSource? bitmap = DesignIcons.LoadBitmap(Name, size, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            if (bitmap == null) return;

            // Centres the square in the arranged area: a size of 18 in a 30 by 24 slot starts at
            // (6, 3).
            var rect = new Rect((RenderSize.Width - size) / 2, (RenderSize.Height - size) / 2, size, size);
            var opacity = new ImageBrush(bitmap)
            {
                Stretch = Stretch.Fill
            };
            opacity.Freeze();
            drawingContext.PushOpacityMask(opacity);
            drawingContext.DrawRectangle(foreground, null, rect);
            drawingContext.Pop();
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            // The bitmap was requested at the old scale factor, so a redraw is forced to fetch one
            // at the new scale.
            InvalidateVisual();
        }
    }
}
