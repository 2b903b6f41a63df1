/*
 * Edits one numbered hotspot's coordinates, content text and enabled flag, and mirrors these
 * values into its text boxes and check box. Changing the content or checking the box raises
 * DetailsChanged so a listener can read the new values.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BrideZo
{
    public partial class HotspotDetails : UserControl
    {
        private int _hotspotId;
        private Point _coords;

        public int HotspotId
        {
            get { return _hotspotId; }
            set { _hotspotId = value; lblName.Content = (_hotspotId + 1).ToString();}
        }

        public Point Coords
        {
            get { return _coords; }
            // Setting Coords writes both text boxes, while setting XDisplay or YDisplay changes
            // only the boxes and leaves Coords as it was.
            set { _coords = value; txtCoordX.Text = _coords.X.ToString(); txtCoordY.Text = _coords.Y.ToString(); }
        }

        public string XDisplay
        {
            get { return txtCoordX.Text; }
            set { txtCoordX.Text = value; }
        }

        public string YDisplay
        {
            get { return txtCoordY.Text; }
            set { txtCoordY.Text = value; }
        }

        public string ContentText
        {
            get { return txtContent.Text; }
            set { txtContent.Text = value; }
        }

        public bool Active
        {
            // A null (indeterminate) check state reads as false.
            get { return (chkEnabled.IsChecked.HasValue ? chkEnabled.IsChecked.Value : false); }
            set { chkEnabled.IsChecked = value; }
        }
        
        public event DetailsChangedEventHandler DetailsChanged;

        public HotspotDetails(int id)
        {
            InitializeComponent();
            HotspotId = id;
        }

        private void chkEnabled_Checked(object sender, RoutedEventArgs e)
        {
            // Raised without a null check, so a handler must be attached before the box is checked
            // or the text changes.
            DetailsChanged(this, EventArgs.Empty);
        }

        private void txtContent_TextChanged(object sender, TextChangedEventArgs e)
        {
            DetailsChanged(this, EventArgs.Empty);
        }
    }
}
