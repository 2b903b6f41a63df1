/*
 * Wraps an ImageHolder with an editable copy of its five hotspots, which are committed to the
 * underlying frame only when SaveWorkData runs. The constructor takes a snapshot of the frame's
 * selection and enabled hotspots. SaveWorkData then either copies the work entries back or, for an
 * unselected frame, clears every hotspot.
 */
using System.Windows.Media.Imaging;

namespace BrideZo
{
    public class HotspotImageHolder
    {
        private ImageHolder baseHolder;
        /// <summary>
        /// Its entries are separate objects from the base frame's, so edits made here reach the
        /// base only through SaveWorkData.
        /// </summary>
        public HotspotFrameInfo hsWorkInfo;
        /// <summary>
        /// Copied from the base holder at construction and not refreshed afterwards; it decides
        /// whether SaveWorkData commits the edits or clears them.
        /// </summary>
        public bool isSelected = false;

        public HotspotImageHolder(ImageHolder image)
        {
            this.baseHolder = image;
            this.isSelected = this.baseHolder.IsSelected;
            hsWorkInfo = new HotspotFrameInfo();
            // Reads indexes 0 to 4 of the base frame's hotspots, so that collection must hold at
            // least five entries. A disabled slot still gets an entry, but it carries only its id.
            for (int count = 0; count < 5; count++)
            {
                HotspotInfo newInfo = new HotspotInfo();
                newInfo.HotspotId = count;

                if (this.baseHolder.hsFrameInfo.Hotspots[count].Enabled == true)
                {
                    newInfo.Enabled = true;
                    newInfo.HotspotText = this.baseHolder.hsFrameInfo.Hotspots[count].HotspotText;
                    newInfo.Location = this.baseHolder.hsFrameInfo.Hotspots[count].Location;
                    newInfo.HasBeenSet = this.baseHolder.hsFrameInfo.Hotspots[count].HasBeenSet;
                }

                this.hsWorkInfo.Hotspots.Add(newInfo);
            }
        }

        public BitmapImage GetBitImage(int? width = null, int? height = null)
        {
            return this.baseHolder.GetBitImage(width, height);
        }

        public void SaveWorkData()
        {
            if (this.isSelected == true)
            {
                // Each work entry is matched to the base entry at the same index, so the two
                // collections line up by position.
                for (int count = 0; count < hsWorkInfo.Hotspots.Count; count++)
                {
                    HotspotInfo workInfo = hsWorkInfo.Hotspots[count];
                    HotspotInfo saveInfo = this.baseHolder.hsFrameInfo.Hotspots[count];

                    saveInfo.Enabled = workInfo.Enabled;
                    if (saveInfo.Enabled == true)
                    {
                        saveInfo.HasBeenSet = workInfo.HasBeenSet;
                        saveInfo.HotspotText = workInfo.HotspotText;
                        saveInfo.Location = workInfo.Location;
                    }
                    else
                    {
                        // A disabled hotspot is reset instead of keeping old data, so a slot
                        // switched off loses its text and location on save.
                        saveInfo.HasBeenSet = false;
                        saveInfo.HotspotText = null;
                        saveInfo.Location = new System.Windows.Point(0,0);
                    }
                }
            }
            else
            {
                // An unselected frame loses all of its hotspots on save, even the enabled ones
                // copied at construction.
                for (int count = 0; count < this.baseHolder.hsFrameInfo.Hotspots.Count; count++)
                {
                    HotspotInfo saveInfo = this.baseHolder.hsFrameInfo.Hotspots[count];
                    saveInfo.Enabled = false;
                    saveInfo.HasBeenSet = false;
                    saveInfo.HotspotText = null;
                    saveInfo.Location = new System.Windows.Point(0,0);
                }

            }
        }
    }

}
