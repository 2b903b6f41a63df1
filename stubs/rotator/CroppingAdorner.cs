// Stand-in for the outside crop adorner DAP.Adorners.CroppingAdorner, which no package serves.
// Written from its callers in MainWindow: a crop rectangle over the adorned element that is
// dragged by its inside and resized by four corner thumbs, with Fill painted outside it.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DAP.Adorners
{
    public class CroppingAdorner : Adorner
    {
        public static readonly RoutedEvent CropChangedEvent = EventManager.RegisterRoutedEvent(
            "CropChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CroppingAdorner));

        private const double ThumbSize = 10;
        private readonly VisualCollection visuals;
        private readonly Path overlay = new Path();
        private readonly Thumb mover = new Thumb { Opacity = 0, Cursor = Cursors.SizeAll };
        private readonly Thumb[] corners = new Thumb[4]; // top-left, top-right, bottom-right, bottom-left
        private Rect crop;
        private double overlayMargin;

        public CroppingAdorner(UIElement adornedElement, Rect rcInit) : base(adornedElement)
        {
            crop = rcInit;
            visuals = new VisualCollection(this) { overlay, mover };
            mover.DragDelta += (s, e) => Move(e.HorizontalChange, e.VerticalChange);
            for (int i = 0; i < 4; i++)
            {
                int corner = i;
                corners[i] = new Thumb
                {
                    Width = ThumbSize, Height = ThumbSize,
                    Cursor = i % 2 == 0 ? Cursors.SizeNWSE : Cursors.SizeNESW,
                };
                corners[i].DragDelta += (s, e) => Resize(corner, e.HorizontalChange, e.VerticalChange);
                visuals.Add(corners[i]);
            }
        }

        public event RoutedEventHandler CropChanged
        {
            add { AddHandler(CropChangedEvent, value); }
            remove { RemoveHandler(CropChangedEvent, value); }
        }

        /// <summary>The brush painted over the element outside the crop rectangle.</summary>
        public Brush Fill
        {
            get { return overlay.Fill; }
            set { overlay.Fill = value; }
        }

        /// <summary>The crop rectangle in the adorned element's coordinates.</summary>
        public Rect ClippingRectangle
        {
            get { return crop; }
        }

        public void HideThumbs()
        {
            foreach (Thumb thumb in corners) thumb.Visibility = Visibility.Hidden;
            mover.Visibility = Visibility.Hidden;
        }

        /// <summary>Lets the outside overlay reach one pixel past the element, so no edge of the image shows.</summary>
        public void ExpandOverlay()
        {
            overlayMargin = 1;
            InvalidateArrange();
        }

        protected override int VisualChildrenCount
        {
            get { return visuals.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return visuals[index];
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size element = AdornedElement.RenderSize;
            Rect outer = new Rect(0, 0, element.Width, element.Height);
            outer.Inflate(overlayMargin, overlayMargin);
            overlay.Data = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(outer), new RectangleGeometry(crop));
            overlay.Arrange(new Rect(finalSize));
            mover.Arrange(crop);
            Point[] points = { crop.TopLeft, crop.TopRight, crop.BottomRight, crop.BottomLeft };
            for (int i = 0; i < 4; i++)
            {
                corners[i].Arrange(new Rect(points[i].X - ThumbSize / 2, points[i].Y - ThumbSize / 2, ThumbSize, ThumbSize));
            }
            return finalSize;
        }

        private void Move(double dx, double dy)
        {
            Size element = AdornedElement.RenderSize;
            double x = Math.Max(0, Math.Min(crop.X + dx, element.Width - crop.Width));
            double y = Math.Max(0, Math.Min(crop.Y + dy, element.Height - crop.Height));
            SetCrop(new Rect(x, y, crop.Width, crop.Height));
        }

        private void Resize(int corner, double dx, double dy)
        {
            Size element = AdornedElement.RenderSize;
            double left = crop.Left, top = crop.Top, right = crop.Right, bottom = crop.Bottom;
            if (corner == 0 || corner == 3) left = Math.Max(0, Math.Min(left + dx, right - ThumbSize));
            else right = Math.Min(element.Width, Math.Max(right + dx, left + ThumbSize));
            if (corner < 2) top = Math.Max(0, Math.Min(top + dy, bottom - ThumbSize));
            else bottom = Math.Min(element.Height, Math.Max(bottom + dy, top + ThumbSize));
            SetCrop(new Rect(new Point(left, top), new Point(right, bottom)));
        }

        private void SetCrop(Rect rect)
        {
            crop = rect;
            InvalidateArrange();
            RaiseEvent(new RoutedEventArgs(CropChangedEvent, this));
        }
    }
}
