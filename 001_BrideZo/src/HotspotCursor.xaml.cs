/*
 * A draggable numbered marker whose position is kept as a translation from the centre of
 * DragHolder and clamped to stay 20 units inside each edge. Mouse down records the grab offset and
 * captures the mouse. Each move adds the difference between the pointer and that offset to the
 * translation, and mouse up raises DragComplete. _finalXY holds the position converted back to
 * coordinates from the holder's top-left, and X, Y and their text forms report it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrideZo
{
    public partial class HotspotCursor : UserControl
    {
        private int _hotspotId;
        private Point _finalXY;
        private bool dragging = false;
        private Point dragOffset;

        public int HotspotId
        {
            get { return _hotspotId; }
            // The label shows the id plus one, so id 0 is displayed as 1.
            set { _hotspotId = value; lblNumber.Content = (_hotspotId + 1).ToString(); }
        }

        public int X
        {
            // The int cast truncates the fraction, while XText keeps the full value.
            get { return (int)_finalXY.X; }
        }

        public string XText
        {
            get { return _finalXY.X.ToString(); }
        }

        public int Y
        {
            get { return (int)_finalXY.Y; }
        }

        public string YText
        {
            get { return _finalXY.Y.ToString(); }
        }

        public event DragCompleteEventHandler DragComplete;

        public HotspotCursor(int id)
        {
            InitializeComponent();
            _finalXY = new Point();
            HotspotId = id;
        }

        private void bdrItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dragging = true;
            dragOffset = e.GetPosition(DragHolder);
            bdrItem.CaptureMouse();
        }

        private void bdrItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            dragging = false;
            bdrItem.ReleaseMouseCapture();
            // Raised without a null check, so a handler must be attached before the first drag
            // ends.
            DragComplete(this, EventArgs.Empty);
        }

        private void bdrItem_MouseMove(object sender, MouseEventArgs e)
        {
            if (dragging)
            {
                SetDragPoint(e.GetPosition(DragHolder));
            }
        }

        public void SetPointByDisplay(Point point)
        {
            // Converts a point measured from the holder's top-left into a translation from its
            // centre; for a holder 200 wide, x 150 becomes 50.
            SetAbsoluteDragPoint(new Point(point.X - DragHolder.ActualWidth * 0.5, point.Y - DragHolder.ActualHeight * 0.5));
        }

        public void SetAbsoluteDragPoint(Point point)
        {
            // Zeroing the translation and the offset makes SetDragPoint set the translation to the
            // point instead of adding to it.
            DragTranslate.X = 0;
            DragTranslate.Y = 0;
            dragOffset = new Point(0, 0);
            SetDragPoint(point);
        }

        public void SetDragPoint(Point point)
        {
            DragTranslate.X += (point.X - dragOffset.X);
            // For a holder 200 wide, the translation is kept between -80 and 80, so _finalXY.X
            // stays between 20 and 180.
            if (DragTranslate.X > (DragHolder.ActualWidth * 0.5) - 20)   DragTranslate.X = (DragHolder.ActualWidth * 0.5) - 20;
            if (DragTranslate.X < (DragHolder.ActualWidth * -0.5) + 20)  DragTranslate.X = (DragHolder.ActualWidth * -0.5) + 20;
            _finalXY.X = DragTranslate.X + (DragHolder.ActualWidth * 0.5);

            // The vertical axis is clamped the same way using the holder's height.
            DragTranslate.Y += (point.Y - dragOffset.Y);
            if (DragTranslate.Y > (DragHolder.ActualHeight * 0.5) - 20)  DragTranslate.Y = (DragHolder.ActualHeight * 0.5) - 20;
            if (DragTranslate.Y < (DragHolder.ActualHeight * -0.5) + 20) DragTranslate.Y = (DragHolder.ActualHeight * -0.5) + 20;
            _finalXY.Y = DragTranslate.Y + (DragHolder.ActualHeight * 0.5);
        }

        public void Hide()
        {
            bdrItem.Visibility = Visibility.Hidden;
        }

        public void Show()
        {
            bdrItem.Visibility = Visibility.Visible;
        }
    }
}
