/*
 * A serializable record that pairs a frame number with that frame's hotspots; the list starts
 * empty so callers can add to it directly.
 */
using System;
using System.Collections.Generic;



namespace BrideZo
{
    [Serializable] 
    public class HotspotFrameInfo
    {
        public int FrameId { get; set; }
        public List<HotspotInfo> Hotspots { get; set; }

        public HotspotFrameInfo()
        {
            Hotspots = new List<HotspotInfo>();
        }
    }
}
