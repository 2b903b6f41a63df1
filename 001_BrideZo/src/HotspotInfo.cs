/*
 * Holds one hotspot's id, enabled flag, placed flag, text and position, with public read/write
 * properties so the object can go through XML serialization. X and Y are integer views of the same
 * Point that Location exposes, so setting either one also changes Location.
 */
using System;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BrideZo
{
    [Serializable]
    public class HotspotInfo
    {
        private Point _location;

        private int _hotspotId;

        private bool _enabled;

        private bool _hasBeenSet;

        private string _hotspotText;

        public int HotspotId
        {
            get
            {
                return this._hotspotId;
            }
            set
            {
                this._hotspotId = value;
            }
        }

        public bool Enabled
        {
            get
            {
                return this._enabled;
            }
            set
            {
                this._enabled = value;
            }
        }

        public bool HasBeenSet
        {
            get
            {
                return this._hasBeenSet;
            }
            set
            {
                this._hasBeenSet = value;
            }
        }

        public Point Location
        {
            get
            {
                return _location;
            }
            set
            {
                _location = value;
            }
        }

        public int X
        {
            get
            {
                // The cast truncates toward zero, so a location of 12.7 reads as 12 and -3.6 reads
                // as -3.
                return (int)_location.X;
            }
            set
            {
                // Writes to the field directly: Point is a struct, so setting X through the
                // Location property would only change a copy and does not compile.
                _location.X = value;
            }
        }

        public int Y
        {
            get
            {
                return (int)_location.Y;
            }
            set
            {
                _location.Y = value;
            }
        }

        public string HotspotText
        {
            get
            {
                return this._hotspotText;
            }
            set
            {
                this._hotspotText = value;
            }
        }

        public HotspotInfo()
        {
            // New hotspots start disabled, and HasBeenSet stays false and Location stays at (0,0)
            // until they are assigned.
            this.Enabled = false;
        }
    }
}
