/*
 * Editor for placing up to five hotspots on each selected frame of an image set. The constructor
 * wraps every incoming ImageHolder in a HotspotImageHolder. All wrappers are kept in hsiAll, and
 * only the selected ones go into hsiHolder, which is the list the frame controls step through. On
 * load, the window builds five HotspotDetails panels and five HotspotCursors, paired by hotspot
 * id. Their events write edits into the current frame's hsWorkInfo. Changing frames redraws the
 * scaled image and refreshes the panels and cursors from that frame. Where a hotspot has no
 * position on the new frame, it borrows the previous frame's position and shows it in red. Save
 * calls SaveWorkData on every wrapper and sets DialogResult true; Cancel writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Media;

namespace BrideZo
{
    /// <summary>
    /// Interaction logic for HotspotWindow.xaml
    /// </summary>
    public partial class HotspotWindow : Window
    {
        /// <summary>
        /// hsiAll keeps every image so that SaveToLiveData also reaches unselected ones. hsiHolder
        /// is the selected subset, and currentFrame indexes into it.
        /// </summary>
        List<HotspotImageHolder> hsiAll;
        List<HotspotImageHolder> hsiHolder;
        /// <summary>
        /// Both hsDetails and hsCursors are indexed by hotspot id 0–4, and the event handlers find
        /// each other's partner by that id.
        /// </summary>
        List<HotspotDetails> hsDetails;
        List<HotspotCursor> hsCursors;

        int currentFrame;
        /// <summary>
        /// Work info of the frame shown before the last frame change, or null before the first
        /// change. ChangeFrame uses it to suggest positions for hotspots not yet placed on the new
        /// frame.
        /// </summary>
        HotspotFrameInfo previousInfo;
        /// <summary>
        /// Pixel length given to the longer side of the displayed image.
        /// </summary>
        int targetSize;

        bool cropActive;
        int cropLeft;
        int cropRight;
        int cropTop;
        int cropBottom;

        SolidColorBrush redBrush;
        SolidColorBrush whiteBrush;

        /// <summary>
        /// At least one image must be selected, because Window_Loaded and InitalizeFrame read
        /// hsiHolder[0] without a count check.
        /// </summary>
        public HotspotWindow(List<ImageHolder> imgs, int size)
        {
            InitializeComponent();
            targetSize = size;
            hsiAll = new List<HotspotImageHolder>();
            hsiHolder = new List<HotspotImageHolder>();
            // Runs after both lists have been created, because it fills them.
            CopyFromLiveData(imgs);
            hsDetails = new List<HotspotDetails>();
            hsCursors = new List<HotspotCursor>();
            redBrush = new SolidColorBrush(Colors.Red);
            whiteBrush = new SolidColorBrush(Colors.White);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            currentFrame = 0;
            lblTotalFrames.Content = hsiHolder.Count;
            InitalizeFrame();
            for (int i = 0; i < 5; i++)
            {
                HotspotDetails hsDetail = new HotspotDetails(i);
                hsDetail.HotspotId = i;                                 // Can use for grabbing the details you need for saving
                pnlHotspots.Children.Add(hsDetail);                     // Add the details to the panel
                hsDetails.Add(hsDetail);
                hsDetail.DetailsChanged += new DetailsChangedEventHandler(hsDetail_DetailsChanged);
                hsDetail.Refresh();

                HotspotCursor hsCursor = new HotspotCursor(i);          // Create the Cursor
                hsCursor.SetValue(Grid.RowProperty, 0);                 // Place the cursor on row 0 (the only row)
                hsCursor.HotspotId = i;                                 // Can use for grabbing the details you need for saving
                hsCursor.Visibility = Visibility.Hidden;                // By default they are hidden
                grdDraggingArea.Children.Add(hsCursor);                 // Add the cursor to the Dragging Area
                hsCursors.Add(hsCursor);
                // The stored position is applied in hsCursor_Loaded, once the cursor has been
                // loaded into the dragging area.
                hsCursor.Loaded += new RoutedEventHandler(hsCursor_Loaded);
                hsCursor.DragComplete += new DragCompleteEventHandler(hsCursor_DragComplete);
                hsCursor.Refresh();
            }

            // Runs after the five panels and cursors exist, so the hotspot part of ChangeFrame
            // fills them from frame 0.
            ChangeFrame(currentFrame);
            // These handlers sit on this window, so a key press reaches them once and they go with
            // the window. The true argument means they also receive keys already handled, such as
            // typing in a text box. F4/F5 on key down and F8/F9 on key up step frames.
            AddHandler(Control.KeyDownEvent, new KeyEventHandler(Window_KeyDown), true);
            AddHandler(Control.KeyUpEvent, new KeyEventHandler(Window_KeyUp), true);
        }

        void hsDetail_DetailsChanged(object sender, EventArgs e)
        {
            HotspotDetails hsDetail = (HotspotDetails)sender;
            HotspotCursor hsCursor = hsCursors[hsDetail.HotspotId];
            if (hsDetail.Active)
                hsCursor.Visibility = Visibility.Visible;
            else
                hsCursor.Visibility = Visibility.Hidden;

            HotspotImageHolder img = hsiHolder[currentFrame];

            // Only the current frame is updated. ApplyDetails_Click is the step that copies panel
            // values to every selected frame.
            StoreHotspotDetails(img, hsDetail);
        }

        void hsCursor_DragComplete(object sender, EventArgs e)
        {
            HotspotCursor hsCursor = (HotspotCursor)sender;
            HotspotDetails hsDetail = hsDetails[hsCursor.HotspotId];
            // White coordinates mean the position is stored on this frame. ChangeFrame shows
            // borrowed positions from the previous frame in red.
            hsDetail.txtCoordX.Foreground = whiteBrush;
            hsDetail.txtCoordY.Foreground = whiteBrush;
            hsDetail.XDisplay = hsCursor.X.ToString();
            hsDetail.YDisplay = hsCursor.Y.ToString();

            HotspotImageHolder img = hsiHolder[currentFrame];

            StoreHotspotLocation(img, hsCursor);
        }

        void StoreHotspotDetails(HotspotImageHolder img, HotspotDetails hsDetail)
        {
            int i = hsDetail.HotspotId;
            // Position i in the Hotspots list is taken to be hotspot id i, the same pairing
            // ChangeFrame relies on.
            img.hsWorkInfo.Hotspots[i].Enabled = hsDetail.Active;
            img.hsWorkInfo.Hotspots[i].HotspotText = hsDetail.ContentText;
        }

        void StoreHotspotLocation(HotspotImageHolder img, HotspotCursor hsCursor)
        {
            int i = hsCursor.HotspotId;
            img.hsWorkInfo.Hotspots[i].X = hsCursor.X;
            img.hsWorkInfo.Hotspots[i].Y = hsCursor.Y;
            // HasBeenSet tells ChangeFrame to show this frame's own position instead of the
            // previous frame's.
            img.hsWorkInfo.Hotspots[i].HasBeenSet = true;
        }

        void hsCursor_Loaded(object sender, RoutedEventArgs e)
        {
            HotspotCursor hsCursor = (HotspotCursor)sender;
            // Only enabled hotspots are moved to their stored location when their cursor loads.
            if (hsiHolder[currentFrame].hsWorkInfo.Hotspots[hsCursor.HotspotId].Enabled)
                hsCursor.SetPointByDisplay(hsiHolder[currentFrame].hsWorkInfo.Hotspots[hsCursor.HotspotId].Location);
        }

        #region Frame Manipulations  : Initial and Changing
        // Initial Setup for the first frame
        private void InitalizeFrame()
        {
            HotspotImageHolder img = hsiHolder[0];
            BitmapImage tmpImg = img.GetBitImage();
            int width = (int)tmpImg.Width;
            int height = (int)tmpImg.Height;

            // Width and Height are doubles, so the ratio is not truncated before scaling. For
            // example, a 1200×800 image with targetSize 600 becomes 600 × (int)(600 × 800/1200) =
            // 600×400. A square image takes the else branch and gets targetSize on both sides.
            if (tmpImg.Width > tmpImg.Height)
            {
                width = targetSize;
                height = (int)(targetSize * (tmpImg.Height / tmpImg.Width));
            }
            else
            {
                height = targetSize;
                width = (int)(targetSize * (tmpImg.Width / tmpImg.Height));
            }

            tmpImg = img.GetBitImage(width, height);
            imgCurrentFrame.Source = tmpImg;
            imgCurrentFrame.Width = tmpImg.Width;
            // The dragging grid is given the same size as the image, so the cursors' area covers
            // exactly the displayed picture.
            grdDraggingArea.Width = tmpImg.Width;
            imgCurrentFrame.Height = tmpImg.Height;
            grdDraggingArea.Height = tmpImg.Height;
            tmpImg = null;
        }

        // Updates the image when the frame number is changed.
        private void ChangeFrame(int frame)
        {
            // The label is 1-based, while frame indexes are 0-based.
            lblFrameNumber.Content = (frame + 1).ToString();

            HotspotImageHolder img = hsiHolder[frame];
            BitmapImage tmpImg = img.GetBitImage();
            int width = (int)tmpImg.Width;
            int height = (int)tmpImg.Height;

            if (tmpImg.Width > tmpImg.Height)
            {
                width = targetSize;
                height = (int)(targetSize * (tmpImg.Height / tmpImg.Width));
            }
            else
            {
                height = targetSize;
                width = (int)(targetSize * (tmpImg.Width / tmpImg.Height));
            }

            tmpImg = img.GetBitImage(width, height);
            imgCurrentFrame.Source = tmpImg;
            imgCurrentFrame.Width = tmpImg.Width;
            grdDraggingArea.Width = tmpImg.Width;
            imgCurrentFrame.Height = tmpImg.Height;
            grdDraggingArea.Height = tmpImg.Height;
            tmpImg = null;

            if (hsDetails != null && hsDetails.Count > 0)
            {
                for (int i = 0; i < img.hsWorkInfo.Hotspots.Count; i++)
                {
                    HotspotInfo hsInfo = img.hsWorkInfo.Hotspots[i];
                    // Panels and cursors are looked up by hsInfo.HotspotId, while previousInfo
                    // below is indexed by list position i.
                    HotspotDetails hsDetail = hsDetails[hsInfo.HotspotId];
                    HotspotCursor hsCursor = hsCursors[hsInfo.HotspotId];

                    if (hsInfo.Enabled)
                    {
                        hsCursor.Visibility = Visibility.Visible;
                        if (hsInfo.HasBeenSet)                                                  // If the Item has been set, use that info
                        {
                            hsDetail.txtCoordX.Foreground = whiteBrush;
                            hsDetail.txtCoordY.Foreground = whiteBrush;
                            hsDetail.XDisplay = hsInfo.X.ToString();
                            hsDetail.YDisplay = hsInfo.Y.ToString();
                            hsCursor.SetPointByDisplay(new Point(hsInfo.X, hsInfo.Y));
                        }
                        else                                                                    // Else, Reset the current hot spot
                        {
                            // If the hotspot is not set on this frame and not set on the previous
                            // one either, its coordinates are cleared and the cursor goes to 0,0.
                            // If the previous frame has it set but disabled, neither branch
                            // changes the display, and the cursor keeps its last place.
                            if (previousInfo == null || !previousInfo.Hotspots[i].HasBeenSet)
                            {
                                hsDetail.XDisplay = "";
                                hsDetail.YDisplay = "";
                                hsCursor.SetAbsoluteDragPoint(new Point(0, 0));
                            }
                            else
                            {
                                HotspotInfo prevInfo = previousInfo.Hotspots[i];
                                if (prevInfo.Enabled && prevInfo.HasBeenSet)
                                {
                                    // Red marks coordinates borrowed from the previous frame that
                                    // are not stored on this one. They are stored only when the
                                    // cursor is dragged or Apply Position runs.
                                    hsDetail.txtCoordX.Foreground = redBrush;
                                    hsDetail.txtCoordY.Foreground = redBrush;
                                    hsDetail.XDisplay = prevInfo.X.ToString();
                                    hsDetail.YDisplay = prevInfo.Y.ToString();
                                    hsCursor.SetPointByDisplay(new Point(prevInfo.X, prevInfo.Y));
                                }
                            }
                        }
                        hsDetail.Active = true;
                    }
                    else
                    {
                        hsDetail.Active = false;
                        hsDetail.XDisplay = "";
                        hsDetail.YDisplay = "";
                        hsCursor.Visibility = Visibility.Collapsed;
                    }
                    // The text is refreshed for every hotspot, enabled or not.
                    hsDetail.ContentText = hsInfo.HotspotText;
                }
            }



        }

        private void NextFrameClick(object sender, RoutedEventArgs e)
        {
            PreUpdateFrame(1);
        }

        private void PrevFrameClick(object sender, RoutedEventArgs e)
        {
            PreUpdateFrame(-1);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F4)
                PreUpdateFrame(-1);
            else if (e.Key == Key.F5)
                PreUpdateFrame(1);
        }
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F8)
                PreUpdateFrame(-1);
            else if (e.Key == Key.F9)
                PreUpdateFrame(1);
        }


        private void PreUpdateFrame(int change)
        {
            // previousInfo is captured before the index moves. The index wraps at both ends: with
            // 10 frames, next from index 9 gives 0 and previous from 0 gives 9.
            previousInfo = hsiHolder[currentFrame].hsWorkInfo;
            currentFrame += change;
            if (currentFrame >= hsiHolder.Count)
                currentFrame = 0;
            else if (currentFrame < 0)
                currentFrame = hsiHolder.Count - 1;

            ChangeFrame(currentFrame);
        }
        #endregion


        private void ApplyPostion_Click(object sender, RoutedEventArgs e)
        {
            // Only active hotspots are copied. Each copy takes the cursor's current position and
            // marks HasBeenSet on every selected frame, but not on unselected ones.
            foreach (HotspotDetails hsDetail in hsDetails)
            {
                if (hsDetail.Active)
                {
                    HotspotCursor hsCursor = hsCursors[hsDetail.HotspotId];

                    for (int j = 0; j < hsiHolder.Count; j++)
                    {
                        HotspotImageHolder img = hsiHolder[j];
                        StoreHotspotLocation(img, hsCursor);
                    }
                }
            }

            MessageBox.Show("The Hotspot positions from the current frame have been applied to all frames.", "Save Complete", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void ApplyDetails_Click(object sender, RoutedEventArgs e)
        {
            // Every panel is copied whether active or not, so a hotspot disabled on the current
            // frame becomes disabled on all selected frames.
            foreach (HotspotDetails hsDetail in hsDetails)
            {
                for (int j = 0; j < hsiHolder.Count; j++)
                {
                    HotspotImageHolder img = hsiHolder[j];
                    StoreHotspotDetails(img, hsDetail);
                }
            }

            MessageBox.Show("The Hotspot details from the current frame have been applied to all frames.", "Save Complete", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult requires the window to have been opened with ShowDialog.
            // SaveToLiveData still runs afterwards because the method continues past this line.
            DialogResult = true;
            SaveToLiveData();
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }


        private void CopyFromLiveData(List<ImageHolder> images)
        {
            foreach (ImageHolder img in images)
            {
                HotspotImageHolder hsimg = new HotspotImageHolder(img);
                hsiAll.Add(hsimg);
                // isSelected decides which images appear as frames. Unselected images are still
                // kept in hsiAll.
                if (hsimg.isSelected)
                    hsiHolder.Add(hsimg);
            }
        }

        private void SaveToLiveData()
        {
            // Covers every wrapper, including images that were never shown as frames.
            foreach (HotspotImageHolder img in hsiAll)
            {
                img.SaveWorkData();
            }
        }

        


        




        




    }
}
