/*
 * Loads a folder of JPEG frames, lets the user adjust size, colour, crop, hotspot and rotation
 * options against a live preview, and renders the selected frames as final output, as an in-window
 * HTML rotator preview, as an animated GIF, or as an FTP upload. Picking a folder starts a
 * BackgroundWorker that copies each frame into a temp folder, shrinking it to 1024 pixels on its
 * longer side, and builds the ImageHolder list. Completion of that worker builds the thumbnail
 * strip and picks the selected and main frames. Nearly every control change ends in
 * ReloadPreviewImage, which first copies the UI values into the shared ZControl through
 * ReadCurrentSettings. The output paths run ReadCurrentSettings and then ReadImageControlSettings
 * to fix the crop box, and their worker makes the main-frame thumbnail before resizing each
 * selected frame. Uploading chains two workers: the preview renderer first, then the FTP transfer
 * of the temp output folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DAP.Adorners;
using Color = System.Windows.Media.Color;
using Forms = System.Windows.Forms;

namespace BrideZo
{
    public partial class MainWindow : Window
    {
        // Constants
        private const string DisableScriptError = "function noError() {return true;} window.onerror = noError;";

        // Members
        protected BrideZoControl ZControl { get; set; }
        /// <summary>
        /// Unit settings, loaded once and handed by reference to the unit settings and unit control
        /// dialogs.
        /// </summary>
        protected BrideZoUnitSettings ZSettings { get; set; }
        /// <summary>
        /// Program-wide preferences (preview background, open folder after work); each change is
        /// saved at once through SaveInfo.
        /// </summary>
        protected BrideZoProgramSettings ZPSettings { get; set; }
        /// <summary>
        /// True only while the HTML rotator is shown in place of imgPreview; DisableRotatorPreview
        /// tests it, so calling that method again while the flag is false does nothing.
        /// </summary>
        protected bool PreviewLoaded = false;
        /// <summary>
        /// Size of the last bitmap pushed into imgPreview, reused to size the web browser holder
        /// when the rotator preview replaces the still image.
        /// </summary>
        protected double PreviewWidth, PreviewHeight;
        /// <summary>
        /// Both brushes come from SetPreviewBackground; the background brush also fills an applied
        /// crop overlay so the area cropped away matches the preview background.
        /// </summary>
        protected SolidColorBrush previewBackgroundBrush, previewTextBrush;
        /// <summary>
        /// CropLoaded means the crop adorner is on screen and editable; CropApplied means it has
        /// been frozen by ApplyCrop. ApplyCrop moves from the first state to the second, and
        /// ClearCrop resets both to false.
        /// </summary>
        protected bool CropLoaded = false, CropApplied = false;
        /// <summary>
        /// Remote folder name picked in UploadFiles and read later by the upload worker, so it has
        /// to be set before that worker is started.
        /// </summary>
        protected string targetFolder;
        /// <summary>
        /// Number of JPEG files found in the chosen folder, used as the total in the loading
        /// progress window.
        /// </summary>
        protected int sourceImageCount;
        /// <summary>
        /// Number of selected frames at the start of an upload, shown as the total in the upload
        /// progress message.
        /// </summary>
        protected int imageCount;
        /// <summary>
        /// Shared by folder loading, uploading and GIF saving; each path creates a new window, and
        /// that path's completion handler closes it.
        /// </summary>
        protected PleaseWait waitWindow;
        protected TextInputWindow textWindow;
        protected AddLicenseKey licenseWindow;
        protected HotspotWindow hotspotWindow;
        /// <summary>
        /// Null whenever no crop is in progress; ReadImageControlSettings uses this to choose
        /// between full-image bounds and the adorner's rectangle.
        /// </summary>
        private CroppingAdorner _cropper;
        public Licensing License { get; set; }
        /// <summary>
        /// Semi-transparent black fill for the cropper, created on the first crop and reused after
        /// that.
        /// </summary>
        private SolidColorBrush _cropFill = null;
        /// <summary>
        /// Hotspot frames read from a folder's Settings.xml, matched to frames by FrameId once the
        /// frames are sorted; reset to null whenever another folder is chosen.
        /// </summary>
        private List<HotspotFrameInfo> hotspots;

        // Constructor
        public MainWindow()
        {
            // InitializeComponent has to run before anything below, since every later step touches
            // named controls. If a control event fires before ZControl is assigned,
            // ReloadPreviewImage and ImageSelection_Changed do nothing because both check ZControl
            // for null.
            InitializeComponent();

            // Set the control up with defaults
            ZControl = new BrideZoControl();
            ZSettings = BrideZoUnitSettings.GetInfo();
            ZPSettings = BrideZoProgramSettings.GetInfo();

            mckOpenFolder.IsChecked = ZPSettings.OpenFolderAfterWork;
            // SetPreviewBackground also writes back to ZPSettings and saves it, so ZPSettings must
            // already be loaded on the line above.
            SetPreviewBackground(ZPSettings.PreviewBackground);

            // Starting state: loop mode and the three motion options on, and processing, preview
            // and settings saving disabled until a folder with images has loaded.
            rdoLoop.IsChecked = true;
            btnProcessImages.IsEnabled = false;
            btnLoadPreview.IsEnabled = false;
            PreviewLoaded = false;
            chkInertia.IsChecked = true;
            chkEasing.IsChecked = true;
            chkHandCursor.IsChecked = true;
            btnSaveSettings.IsEnabled = false;
        }

        // Load source files
        private void LoadSource(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the previous source folder when there is one.
            Forms.FolderBrowserDialog fbd = new Forms.FolderBrowserDialog();
            if (!string.IsNullOrWhiteSpace(ZControl.SourceDirectory)) fbd.SelectedPath = ZControl.SourceDirectory;
            Forms.DialogResult result = fbd.ShowDialog();

            // Check for Ok
            if (result == Forms.DialogResult.OK)
            {
                // Clean up preview ...
                DisableRotatorPreview();
                // The old preview bitmaps are disposed before a new folder is read so their GDI+
                // resources and file handles on the temp copies are released.
                if (ZControl.PreviewImageOriginal != null)
                {
                    ZControl.PreviewImageOriginal.Dispose();
                    ZControl.PreviewImageOriginal = null;
                }
                if (ZControl.PreviewImageDisplay != null)
                {
                    ZControl.PreviewImageDisplay.Dispose();
                    ZControl.PreviewImageDisplay = null;
                }
                // The main frame and saved hotspots of the previous folder are dropped; hotspots
                // may be filled again from this folder's Settings.xml below.
                ZControl.MainImage = null;
                hotspots = null;

                // Set source directory and get files...
                ZControl.SourceDirectory = fbd.SelectedPath;
                DirectoryInfo dir = new DirectoryInfo(ZControl.SourceDirectory);
                // Only .jpg files directly in the chosen folder are read; subfolders are ignored.
                FileInfo[] files = dir.GetFiles("*.jpg", SearchOption.TopDirectoryOnly);

                // Clean up thumbnails ...
                spnImages.Children.Clear();
                // Both the thumbnail panel and the frame list are emptied here, because the loader
                // worker only ever appends to them.
                ZControl.Images.Clear();

                // Load files if there are any
                sourceImageCount = files.Count();
                // With no JPEGs the else branch resets the view instead of starting the worker.
                if (sourceImageCount > 0)
                {
                    // Turn on thread blocker ...
                    bdrFullOverlay.Visibility = Visibility.Visible;
                    // The overlay and the wait window stay up until
                    // loaderworker_RunWorkerCompleted hides and closes them, on both its success
                    // and its error path.
                    SetMessage("Loading Images...");
                    waitWindow = new PleaseWait("Loading Images...");
                    waitWindow.Show();
                    // A crop rectangle is measured against the previous image, so any crop is
                    // discarded before new frames arrive.
                    ClearCrop();

                    ReleaseMemory();

                    // Show the save setting button ...
                    btnSaveSettings.IsEnabled = true;

                    // Do we have a config file?
                    if (dir.GetFiles("Settings.xml", SearchOption.TopDirectoryOnly).Count() > 0)
                    {
                        // Try and load the settings file
                        BrideZoSettings zcfg = BrideZoSettings.GetInfo(ZControl.SourceDirectory);
                        // GetInfo can return null, in which case the controls keep their current
                        // values. Setting each control below raises its change handler, and those
                        // handlers reread the UI into ZControl and re-render the preview.
                        if (zcfg != null)
                        {
                            // Set the config ...
                            if (!string.IsNullOrWhiteSpace(zcfg.OutputDirectory)) txtOutputDir.Text = ZControl.OutputDirectory = zcfg.OutputDirectory;
                            ZControl.Watermark = zcfg.Watermark;
                            // OutputSize is written to ZControl and the size box together;
                            // loaderworker_RunWorkerCompleted keeps this value aside so the aspect
                            // radio it sets later cannot overwrite it.
                            txtCustomSize.Text = (ZControl.OutputSize = zcfg.OutputSize).ToString();
                            // The speed is mapped back to a dropdown index by exact comparison,
                            // the reverse of the table in ReadCurrentSettings: 1.9 selects index
                            // 1. Any value outside 1.8 to 2.2 in 0.1 steps falls back to index 2,
                            // which is 2.0.
                            if (zcfg.RotateSpeed == 1.8) ddlRotateSpeed.SelectedIndex = 0;
                            else if (zcfg.RotateSpeed == 1.9) ddlRotateSpeed.SelectedIndex = 1;
                            else if (zcfg.RotateSpeed == 2.0) ddlRotateSpeed.SelectedIndex = 2;
                            else if (zcfg.RotateSpeed == 2.1) ddlRotateSpeed.SelectedIndex = 3;
                            else if (zcfg.RotateSpeed == 2.2) ddlRotateSpeed.SelectedIndex = 4;
                            else ddlRotateSpeed.SelectedIndex = 2;
                            // Is360Mode picks loop mode and its opposite picks pan mode, so
                            // exactly one of the two radios ends up checked.
                            rdoLoop.IsChecked = zcfg.Is360Mode;
                            rdoPan.IsChecked = !zcfg.Is360Mode;
                            chkReverse.IsChecked = zcfg.Reverse;
                            chkAutoPlay.IsChecked = zcfg.Autoplay;
                            chkInertia.IsChecked = zcfg.Inertia;
                            chkEasing.IsChecked = zcfg.Easing;
                            chkHandCursor.IsChecked = zcfg.HandCursor;
                            // ToolbarHover true selects the second toolbar entry, matching the
                            // index 1 test in ReadCurrentSettings.
                            ddlToolBar.SelectedIndex = (zcfg.ToolbarHover ? 1 : 0);
                            sldQuality.Value = zcfg.Quality;
                            sldBrightness.Value = zcfg.Brightness;
                            sldContrast.Value = zcfg.Contrast;
                            sldRed.Value = zcfg.Red;
                            sldGreen.Value = zcfg.Green;
                            sldBlue.Value = zcfg.Blue;
                            sldGamma.Value = zcfg.Gamma;
                            // These hotspots are applied only after the worker finishes and the
                            // frames are sorted, because matching is by frame position.
                            hotspots = zcfg.HotspotInfos;
                        }
                    }

                    // Start the worker thread ...
                    BackgroundWorker loaderworker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
                    loaderworker.DoWork += new DoWorkEventHandler(loaderworker_DoWork);
                    loaderworker.ProgressChanged += new ProgressChangedEventHandler(loaderworker_ProgressChanged);
                    loaderworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(loaderworker_RunWorkerCompleted);
                    loaderworker.RunWorkerAsync(files);
                }
                else
                {
                    // Clean up the main view
                    ZControl.PreviewImageOriginal = null;
                    ZControl.PreviewImageDisplay = null;
                    // The empty-folder message reuses lblNoImages, which the error path of the
                    // loader also uses.
                    lblNoImages.Visibility = Visibility.Visible;
                    lblNoImages.Text = "No Images in Directory";
                    btnProcessImages.IsEnabled = false;
                    btnLoadPreview.IsEnabled = false;
                    // With PreviewImageDisplay null, ReloadPreviewImage clears imgPreview.
                    ReloadPreviewImage();

                    // Hide the save settings button ...
                    btnSaveSettings.IsEnabled = false;
                }

                // Set Path in the text box ...
                txtSourceDir.Text = dir.FullName;
                // The button text is reset because DisableRotatorPreview changes it only while a
                // rotator preview is showing.
                lblPreviewButton.Text = "Load Rotator Preview";
            }
        }

        // Make sure memory is released ...
        private void ReleaseMemory()
        {
            // Forces a full collection and then waits for finalizers so that memory and handles
            // held by released bitmaps are returned before a new batch is loaded.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        // File loader thread
        private void loaderworker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Get the passed details ...
            BackgroundWorker worker = sender as BackgroundWorker;
            // The argument is the FileInfo array passed to RunWorkerAsync in LoadSource.
            FileInfo[] files = (FileInfo[])e.Argument;

            // Set up thumbnails directory
            ZControl.InitTempDirectories();

            // Go through the files, but make sure the thumbnails go in order ...
            int count = 1;
            // count is 1-based: it is the progress value sent to the wait window and it marks the
            // first file, whose shape decides the orientation of the whole set.
            foreach (FileInfo file in files)
            {
                // Report We did something ...
                worker.ReportProgress(count);

                // Get Image info and create a reference ...
                Bitmap bitImage = new Bitmap(file.FullName);
                // Width equal to height counts as landscape, so square frames are treated as
                // landscape.
                bool isLandscape = bitImage.Width >= bitImage.Height;
                // Only the first file in directory order sets ZControl.LandscapeImage; every later
                // frame still records its own orientation in its ImageHolder.
                if (count == 1)
                {
                    ZControl.LandscapeImage = isLandscape;
                }

                // Save the file in the thumbnails directory ...
                string uri = ZControl.TempSourceDirectory + "/" + file.Name;
                // Resize the file if its too big
                if ((bitImage.Width > 1024) || (bitImage.Height > 1024))
                {
                    // The longer side is scaled to exactly 1024 and the other keeps the aspect
                    // ratio. For example 3000x2000 gives a ratio of 1024/3000, so about 0.3413,
                    // and a copy of 1024x682, the height 682.67 being truncated by the int cast;
                    // 2000x3000 gives 682x1024.
                    float sizeRatio = 1;
                    if (isLandscape) sizeRatio = (float)1024 / (float)bitImage.Width;
                    else sizeRatio = (float)1024 / (float)bitImage.Height;
                    int newX = (int)((float)bitImage.Width * sizeRatio);
                    int newY = (int)((float)bitImage.Height * sizeRatio);

                    // Save as temp file
                    Bitmap resizedFile = new Bitmap(newX, newY);
                    // The Graphics object is disposed before saving, so every draw call on the
                    // resized bitmap has finished.
                    System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(resizedFile);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(bitImage, 0, 0, newX, newY);
                    g.Dispose();

                    // The resized copy is written under the original file name in the temp source
                    // folder, so later steps find each frame by that name.
                    resizedFile.Save(uri);
                    resizedFile.Dispose();
                }
                else
                {
                    // Frames no larger than 1024 on both sides are copied to the temp folder by
                    // saving the loaded bitmap again.
                    bitImage.Save(uri);
                }
                // Dispose the source image because WPF is lazy loading read only file handles (another reference bug)
                bitImage.Dispose();

                // Add it ...
                Uri source = new Uri(uri);
                // The holder points at the temp copy, not the file in the source folder.
                ImageHolder image = new ImageHolder(source, file.Name);
                int i;
                // TrimEnd removes any trailing characters found in the extension, not the
                // extension as a whole: "12.jpg" becomes "12", so Index is 12, but "img.jpg"
                // becomes "im", which does not parse, so Index keeps the value ImageHolder gives
                // it.
                if (int.TryParse(file.Name.TrimEnd(file.Extension.ToCharArray()), out i)) image.Index = i;
                image.IsLandscape = isLandscape;
                // The list is filled from the worker thread, while the overlay from LoadSource
                // covers the window.
                ZControl.Images.Add(image);

                // Update the count ...
                count++;
            }
        }

        // Update the progress of files loading ...
        private void loaderworker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ProgressPercentage carries the 1-based file number here, not a percentage; the wait
            // window shows it against sourceImageCount.
            int count = e.ProgressPercentage;
            waitWindow.UpdateProgress(count, sourceImageCount);
        }

        // File loading has finished ...
        private void loaderworker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A file that fails to load stops the loader; the partial list is dropped as if the
            // folder held no images.
            if (e.Error != null)
            {
                ZControl.Images.Clear();
                lblNoImages.Visibility = Visibility.Visible;
                lblNoImages.Text = "Images Could Not Be Loaded";
                btnProcessImages.IsEnabled = false;
                btnLoadPreview.IsEnabled = false;
                btnSaveSettings.IsEnabled = false;
                // ReloadPreviewImage runs with the frame list now empty; the overlay and wait
                // window are cleared on this path as well.
                ReloadPreviewImage();
                waitWindow.Close();
                bdrFullOverlay.Visibility = Visibility.Hidden;
                System.Windows.MessageBox.Show("The images could not be loaded.\r\n\r\n" + e.Error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Reset the Image aspect (if we need to); checking a radio rereads the size box, so
            // the size loaded with the source is kept aside ...
            int outputSize = ZControl.OutputSize;
            // Checking a radio raises AspectUpdate, which writes a preset size into the size box.
            // For example a portrait set with Large selected writes 500, and the line below puts
            // the loaded size back.
            if (ZControl.LandscapeImage) rdoLandscape.IsChecked = true;
            else rdoPortrait.IsChecked = true;
            txtCustomSize.Text = outputSize.ToString();

            // Sort images ...
            ZControl.Images = ZControl.Images.OrderBy(i => i.Index).ToList();

            // Add the images to the thumb panel and turn on the respective controls in the preview...
            for (int i = 0; i < ZControl.Images.Count; i++)
            {
                // Try and get any saved hotspot info for the file ...
                ImageHolder image = ZControl.Images[i];
                // FrameId is the frame's position after sorting, so saved hotspot data is tied to
                // position, not to file name; a folder that sorts differently gets its hotspots on
                // different frames.
                image.hsFrameInfo.FrameId = i;
                // When a saved frame with the same id exists, the holder's whole hotspot object is
                // replaced by the saved one.
                if (hotspots != null && hotspots.FirstOrDefault(h => h.FrameId == image.hsFrameInfo.FrameId) != null)
                    image.hsFrameInfo = hotspots.FirstOrDefault(h => h.FrameId == image.hsFrameInfo.FrameId);

                // Add selector and image ...
                image.chkSelector = new CheckBox { IsChecked = true };
                // The checkbox click is handled by the ImageHolder itself, not by this window.
                image.chkSelector.Click += new RoutedEventHandler(image.chkSelector_Click);
                // Landscape thumbnails are fixed at 150 wide and portrait ones at 100 high, so
                // both shapes take up similar space in the strip.
                if (image.IsLandscape) image.imgDisplay = new System.Windows.Controls.Image { Source = image.GetBitImage(150), Width = 150 };
                else image.imgDisplay = new System.Windows.Controls.Image { Source = image.GetBitImage(null, 100), Height = 100 };
                image.btnImage = new Button
                {
                    Style = Resources["ImageButton"] as Style,
                    BorderThickness = new Thickness(3),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51)),
                    Margin = new Thickness(5, 2, 5, 0),
                    Background = new SolidColorBrush(Colors.Transparent)
                };
                // CommandParameter carries the holder, which btnImage_Click and selectButton_Click
                // read back from the sender.
                image.btnImage.CommandParameter = image;
                image.btnImage.Click += new RoutedEventHandler(btnImage_Click);
                image.btnImage.Content = image.imgDisplay;
                // The "Start Here" button makes this frame the main one through
                // selectButton_Click.
                image.btnMainImage = new Button
                {
                    Content = new TextBlock() { Text = "Start Here", Margin = new Thickness(5, 0, 5, 0) },
                    Margin = new Thickness(15, 0, 0, 0)
                };
                image.btnMainImage.CommandParameter = image;
                image.btnMainImage.Click += new RoutedEventHandler(selectButton_Click);
                StackPanel display = new StackPanel { Orientation = Orientation.Vertical };
                // Use the Image Name for a label ...
                StackPanel header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 5, 10, 0) };
                header.Children.Add(image.chkSelector);
                header.Children.Add(new TextBlock() { Text = image.Name });
                header.Children.Add(image.btnMainImage);
                display.Children.Add(header);
                display.Children.Add(image.btnImage);
                // Each strip entry is a vertical panel: a header row of checkbox, file name and
                // start button, with the thumbnail button below it.
                spnImages.Children.Add(display);
            }

            // Select the first image to show in the preview and in UI ...
            btnImage_Click(ZControl.Images.First().btnImage, null);

            // Select the images to process and select the start image ...
            cbxImageSelection.SelectedIndex = 0;
            // Called explicitly because setting SelectedIndex to a value it already has raises no
            // SelectionChanged, and the frame selection and main frame still have to be set.
            ImageSelection_Changed();

            // Show message and no images (if needed)...
            lblNoImages.Visibility = Visibility.Hidden;
            SetMessage("Images Loaded");
            waitWindow.Close();

            // Enable stuff needed ...
            btnProcessImages.IsEnabled = (!string.IsNullOrWhiteSpace(ZControl.SourceDirectory) && !string.IsNullOrWhiteSpace(ZControl.OutputDirectory));
            btnLoadPreview.IsEnabled = true;
            ReloadPreviewImage();

            // Turn the thread blocker off ...
            bdrFullOverlay.Visibility = Visibility.Hidden;
        }

        // When an image button is clicked, set border colors and reload the preview image
        private void btnImage_Click(object sender, RoutedEventArgs e)
        {
            // Also called directly with a null event argument, so only the sender is used.
            Button btn = (Button)sender;
            ImageHolder image = (ImageHolder)btn.CommandParameter;
            SetSelectedImageBorder(btn);
            // Each click opens a fresh bitmap from the temp copy, not from the original source
            // file, and disposes the previous pair so its temp file is released.
            ZControl.PreviewImageOriginal?.Dispose();
            ZControl.PreviewImageDisplay?.Dispose();
            // Each click opens the frame again from its temp path, and the display bitmap is a
            // separate clone of the original.
            ZControl.PreviewImageOriginal = new System.Drawing.Bitmap(image.UriSource.LocalPath);
            ZControl.PreviewImageDisplay = (System.Drawing.Bitmap)ZControl.PreviewImageOriginal.Clone();
            ReloadPreviewImage();
        }

        // When a selector button is clicked, show it and remove any existing one's...
        private void selectButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            ImageHolder image = (ImageHolder)btn.CommandParameter;
            // The main frame is always forced into the selected set, whatever the selection
            // dropdown chose.
            image.IsSelected = true;
            SetSelectedImageBorder(image.btnImage);
            // MainImage is what the render workers pass to GenerateThumbnail, so it must be set
            // before any processing, preview, GIF or upload run.
            ZControl.MainImage = image;
            ReloadPreviewImage();
            // The start button and checkbox of the chosen frame are disabled, so it cannot be
            // unchecked or chosen again.
            btn.IsEnabled = false;
            image.chkSelector.IsEnabled = false;
        }

        // Set the border for the selected image to green
        private void SetSelectedImageBorder(Button imgButton)
        {
            // Every thumbnail border is reset to one shared dark grey brush, and then only the
            // clicked button turns green.
            SolidColorBrush setBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51));
            foreach (ImageHolder image in ZControl.Images)
            {
                image.btnImage.BorderBrush = setBrush;
            }
            imgButton.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 207, 14));
        }

        // Load destination directory ...
        private void LoadDestination(object sender, RoutedEventArgs e)
        {
            Forms.FolderBrowserDialog fbd = new Forms.FolderBrowserDialog();
            if (!string.IsNullOrWhiteSpace(ZControl.OutputDirectory)) fbd.SelectedPath = ZControl.OutputDirectory;
            Forms.DialogResult result = fbd.ShowDialog();

            // Check for Ok
            if (result == Forms.DialogResult.OK)
            {
                // Set source directory ...
                ZControl.OutputDirectory = fbd.SelectedPath;
                // The path shown is the full name resolved through DirectoryInfo.
                DirectoryInfo dir = new DirectoryInfo(ZControl.OutputDirectory);
                txtOutputDir.Text = dir.FullName;
                // Disable processing if invalid
                btnProcessImages.IsEnabled = (!string.IsNullOrWhiteSpace(ZControl.SourceDirectory) && !string.IsNullOrWhiteSpace(ZControl.OutputDirectory));
            }
        }

        // When a setting is changed, reload the image
        private void ImageTextboxUpdate(object sender, TextChangedEventArgs e)
        {
            // This handler and the ones below all end in ReloadPreviewImage, which rereads every
            // control, so one method covers text, slider, dropdown and radio changes.
            ReloadPreviewImage();
        }
        private void SlidersUpdate(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ReloadPreviewImage();
        }
        private void ImageResUpdate(object sender, SelectionChangedEventArgs e)
        {
            ReloadPreviewImage();
        }
        private void LoopTypeUpdate(object sender, RoutedEventArgs e)
        {
            ReloadPreviewImage();
        }
        private void PreviewUpdate(object sender, EventArgs e)
        {
            ReloadPreviewImage();
        }
        /// <summary>
        /// The preview is re-rendered first, and then the size preset table for the new orientation
        /// is applied: landscape widths 400, 640 and 800, portrait heights 400, 500 and 600, while
        /// the Custom entry, index 3, leaves the typed size alone.
        /// </summary>
        private void AspectUpdate(object sender, RoutedEventArgs e)
        {
            ReloadPreviewImage();
            if (rdoLandscape.IsChecked.HasValue && rdoLandscape.IsChecked.Value)
            {
                // For example Landscape with Huge selected writes "800"; an unexpected index falls
                // back to the Large value of that orientation.
                switch (ddlHighQuality.SelectedIndex)
                {
                    case 0://Medium
                        txtCustomSize.Text = "400";
                        break;
                    case 1://Large
                        txtCustomSize.Text = "640";
                        break;
                    case 2://Huge
                        txtCustomSize.Text = "800";
                        break;
                    case 3://Custom
                        break;
                    default:
                        txtCustomSize.Text = "640";
                        break;
                }
                // The label tells the user whether the size box sets width, for landscape, or
                // height, for portrait.
                lblWidthHeight.Content = "Width";
            }
            else if (rdoPortrait.IsChecked.HasValue && rdoPortrait.IsChecked.Value)
            {
                switch (ddlHighQuality.SelectedIndex)
                {
                    case 0://Medium
                        txtCustomSize.Text = "400";
                        break;
                    case 1://Large
                        txtCustomSize.Text = "500";
                        break;
                    case 2://Huge
                        txtCustomSize.Text = "600";
                        break;
                    case 3://Custom
                        break;
                    default:
                        txtCustomSize.Text = "500";
                        break;
                }
                lblWidthHeight.Content = "Height";
            }
        }
        /// <summary>
        /// Runs when the size preset dropdown changes and applies the same preset table as
        /// AspectUpdate.
        /// </summary>
        private void SizeUpdate(object sender, SelectionChangedEventArgs e)
        {
            // Nothing is written while neither radio is checked, which is the state SetToDefaults
            // leaves behind.
            if (!rdoLandscape.IsChecked.HasValue || (!rdoLandscape.IsChecked.Value && !rdoPortrait.IsChecked.Value))
            {
                // Do Nothing
            }
            else
            {
                if (rdoLandscape.IsChecked.HasValue && rdoLandscape.IsChecked.Value)
                {
                    switch (ddlHighQuality.SelectedIndex)
                    {
                        case 0://Medium
                            txtCustomSize.Text = "400";
                            break;
                        case 1://Large
                            txtCustomSize.Text = "640";
                            break;
                        case 2://Huge
                            txtCustomSize.Text = "800";
                            break;
                        case 3://Custom
                            break;
                        default:
                            txtCustomSize.Text = "640";
                            break;
                    }
                    lblWidthHeight.Content = "Width";
                }
                else if (rdoPortrait.IsChecked.HasValue && rdoPortrait.IsChecked.Value)
                {
                    switch (ddlHighQuality.SelectedIndex)
                    {
                        case 0://Medium
                            txtCustomSize.Text = "400";
                            break;
                        case 1://Large
                            txtCustomSize.Text = "500";
                            break;
                        case 2://Huge
                            txtCustomSize.Text = "600";
                            break;
                        case 3://Custom
                            break;
                        default:
                            txtCustomSize.Text = "500";
                            break;
                    }
                    lblWidthHeight.Content = "Height";
                }
            }
            // After the size changes the preview is re-rendered and any crop is dropped, because
            // the crop rectangle was measured on the old preview size.
            ReloadPreviewImage();
            ClearCrop();
        }
        /// <summary>
        /// Keeps the preset dropdown in step with the typed size, clamping it first.
        /// </summary>
        private void CustomSizeUpdate(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(txtCustomSize.Text))
            {
                // int.Parse relies on the numeric input filters having kept the box to digits.
                int value = int.Parse(txtCustomSize.Text);
                // A value under 10 is treated as 200 only for matching presets, and the box keeps
                // what was typed; above 1000 the box is rewritten to "1000", which raises this
                // handler again. For example "1500" becomes "1000", which matches no preset and
                // selects Custom.
                if (value < 10) value = 200;
                else if (value > 1000)
                {
                    value = 1000;
                    txtCustomSize.Text = "1000";
                }
                if (!rdoLandscape.IsChecked.HasValue || (!rdoLandscape.IsChecked.Value && !rdoPortrait.IsChecked.Value))
                {
                    // Do Nothing
                }
                else
                {
                    // Reverse of the preset table: a size equal to a preset for the checked
                    // orientation selects that preset and any other size selects Custom. Changing
                    // the index raises SizeUpdate, which writes back the same preset value or
                    // leaves the text alone for Custom.
                    if (rdoLandscape.IsChecked.HasValue && rdoLandscape.IsChecked.Value)
                    {
                        switch (value)
                        {
                            case 400:
                                ddlHighQuality.SelectedIndex = 0;//Medium
                                break;
                            case 640:
                                ddlHighQuality.SelectedIndex = 1;//Large
                                break;
                            case 800:
                                ddlHighQuality.SelectedIndex = 2;//Huge
                                break;
                            default:
                                ddlHighQuality.SelectedIndex = 3;//Custom
                                break;
                        }
                    }
                    else if (rdoPortrait.IsChecked.HasValue && rdoPortrait.IsChecked.Value)
                    {
                        switch (value)
                        {
                            case 400:
                                ddlHighQuality.SelectedIndex = 0;//Medium
                                break;
                            case 500:
                                ddlHighQuality.SelectedIndex = 1;//Large
                                break;
                            case 600:
                                ddlHighQuality.SelectedIndex = 2;//Huge
                                break;
                            default:
                                ddlHighQuality.SelectedIndex = 3;//Custom
                                break;
                        }
                    }
                }
            }
            ReloadPreviewImage();
            ClearCrop();
        }
        /// <summary>
        /// Up and Down arrows step the number by one; any other key rewrites the box with the value
        /// it already holds, and an empty box counts as 0.
        /// </summary>
        private void NumericTextbox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox txtbox = (TextBox)e.Source;
            string text = txtbox.Text;
            if (string.IsNullOrWhiteSpace(text)) text = "0";
            int val = int.Parse(text);
            int newval = val;
            if (e.Key == Key.Down)
            {
                newval--;
            }
            else if (e.Key == Key.Up)
            {
                newval++;
            }
            txtbox.Text = newval.ToString();
        }
        /// <summary>
        /// Like NumericTextbox_PreviewKeyDown but for signed values.
        /// </summary>
        private void NumericNegativeTextbox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox txtbox = (TextBox)e.Source;
            string text = txtbox.Text;
            if (string.IsNullOrWhiteSpace(text)) text = "0";
            int val = int.Parse(text);
            int newval = val;
            if (e.Key == Key.Down)
            {
                newval--;
            }
            else if (e.Key == Key.Up)
            {
                newval++;
            }
            else if (e.Key == Key.Subtract && newval != 0)
            {
                // The minus key flips the sign of a non-zero value, so 15 becomes -15; 0 stays 0.
                newval *= -1;
                e.Handled = false;
            }
            txtbox.Text = newval.ToString();
        }
        /// <summary>
        /// Gamma steps by 0.05 per arrow press, and an empty box counts as the neutral value 1.
        /// double.ToString uses the current culture, and double.Parse reads the text back with that
        /// same culture.
        /// </summary>
        private void GammaTextbox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox txtbox = (TextBox)e.Source;
            string text = txtbox.Text;
            if (string.IsNullOrWhiteSpace(text)) text = "1";
            double val = double.Parse(text);
            double newval = val;
            if (e.Key == Key.Down)
            {
                newval -= 0.05;
            }
            else if (e.Key == Key.Up)
            {
                newval += 0.05;
            }
            txtbox.Text = newval.ToString();
        }
        /// <summary>
        /// Restores the neutral adjustments, 0 for every colour slider and 1 for gamma, the same
        /// values SetToDefaults uses; each assignment raises SlidersUpdate and re-renders the
        /// preview.
        /// </summary>
        private void btnResetSliders_Click(object sender, RoutedEventArgs e)
        {
            sldBrightness.Value = 0;
            sldContrast.Value = 0;
            sldRed.Value = 0;
            sldGreen.Value = 0;
            sldBlue.Value = 0;
            sldGamma.Value = 1;
        }

        // Image selection change
        private void cbxImageSelection_Changed(object sender, SelectionChangedEventArgs e)
        {
            ImageSelection_Changed();
        }
        /// <summary>
        /// A frame is selected when its running index is divisible by interval. With five frames:
        /// option 0 picks all five; option 1 starts at 0 with step 2 and picks frames 1, 3 and 5;
        /// option 2, and any other index, starts at 1 and picks frames 2 and 4; option 3 divides by
        /// int.MaxValue, so no frame matches and the fallback below leaves only the first frame.
        /// </summary>
        private void ImageSelection_Changed()
        {
            // Set internal values for the process ...
            int index = 1; // Not 0 to work with mod 0
            int interval = 2; // Not 1 to leave evens out when stating on even numbers
            if (cbxImageSelection.SelectedIndex == 0) interval = 1;
            else if (cbxImageSelection.SelectedIndex == 1) index = 0;
            else if (cbxImageSelection.SelectedIndex == 3) interval = int.MaxValue;

            // Reset all image buttons ...
            if (ZControl != null && ZControl.Images != null && ZControl.Images.Any())
            {
                // Go through all the images and mark them for selection ...
                foreach (ImageHolder image in ZControl.Images)
                {
                    if (index % interval == 0) image.IsSelected = true;
                    else image.IsSelected = false;
                    index++;
                }
                // Make sure there are some selected and flag the first one as main ...
                ImageHolder main = ZControl.Images.Where(i => i.IsSelected).FirstOrDefault();
                // When nothing matched, the first frame is used, and selectButton_Click then marks
                // it as selected and main.
                if (main == null) main = ZControl.Images.First();
                // Passes the holder's start button as sender, which is what selectButton_Click
                // reads its CommandParameter from.
                selectButton_Click(main.btnMainImage, null);
            }

            // Turn off the preview so everything stopps working ...
            DisableRotatorPreview();
        }

        // Set message on screen
        private void SetMessage(string message)
        {
            lblMessage.Text = message;
            lblMessage.Refresh();
        }

        // Reload the preview image
        private void ReloadPreviewImage()
        {
            // Nothing happens before ZControl exists, which lets control events raised during
            // construction pass harmlessly.
            if (ZControl != null)
            {
                // The UI is read into ZControl first so UpdatePreviewImage renders with current
                // values.
                ReadCurrentSettings();

                // Turn off rotator preview ...
                DisableRotatorPreview();
                // Any rotator preview is turned off before this, so a change to a setting returns
                // the window to the still preview.
                ZControl.UpdatePreviewImage();
                if (ZControl.PreviewImageDisplay == null)
                {
                    imgPreview.Source = null;
                }
                else
                {
                    // The GDI+ bitmap reaches WPF by saving it as a JPEG into a memory stream;
                    // BitmapCacheOption.OnLoad decodes all pixels at EndInit, so disposing the
                    // stream at the end of the using block leaves the image intact.
                    using (MemoryStream memory = new MemoryStream())
                    {
                        ZControl.PreviewImageDisplay.Save(memory, ImageFormat.Jpeg);
                        memory.Position = 0;
                        BitmapImage bitmapimage = new BitmapImage();
                        bitmapimage.BeginInit();
                        bitmapimage.StreamSource = memory;
                        bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapimage.EndInit();

                        imgPreview.Source = bitmapimage;
                        // BitmapImage.Width and Height are in device-independent units taken from
                        // the image's DPI, which match pixel counts for 96 DPI images.
                        PreviewWidth = bitmapimage.Width;
                        PreviewHeight = bitmapimage.Height;
                        // Set the image to the size it should be ...
                        imgPreview.Width = PreviewWidth;
                        imgPreview.Height = PreviewHeight;
                        bitmapimage = null;
                    }
                }
            }
        }

        // When the rotator preview gets turned off clean it up ...
        private void DisableRotatorPreview()
        {
            // Clean up rotator preview ...
            if (PreviewLoaded)
            {
                imgPreview.Visibility = Visibility.Visible;
                // The relative path resolves against the process working directory; navigating the
                // browser to the internal Preview.html replaces the running rotator page before
                // the browser is hidden.
                DirectoryInfo appPath = new DirectoryInfo("OutputFiles/Internal/");
                dhtmlHost.Navigate(new Uri(appPath.FullName + "Preview.html"));
                dhtmlHostHolder.Visibility = Visibility.Hidden;
                lblPreviewButton.Text = "Load Rotator Preview";
                // The crop controls return only if a crop was still being edited.
                ShowImageControls();
                PreviewLoaded = false;
            }
        }

        // Hide the main control panel buttons for image selection
        private void HideImageControls()
        {
            // Both helpers act only while a crop is being edited, so an applied crop keeps its
            // controls hidden.
            if (CropLoaded)
            {
                stpCropControls.Visibility = Visibility.Hidden;
            }
        }

        // Show the main control panel buttons for image selection
        private void ShowImageControls()
        {
            if (CropLoaded)
            {
                stpCropControls.Visibility = Visibility.Visible;
            }
        }

        // Force only numeric allowed in a text box
        private void ForceNumericInput(object sender, TextCompositionEventArgs e)
        {
            // Handled = true discards the typed text, so a keystroke gets through only when it is a
            // digit.
            e.Handled = IsTextNotNumeric(e.Text);
        }
        private void ForceNumericPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                // A paste is cancelled when the text is not a whole number, or when the clipboard
                // holds no string at all.
                if (IsTextNotNumeric(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }
        private bool IsTextNotNumeric(string text)
        {
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("^-?\\d+$");
            // The pattern is anchored, so only a whole number, with an optional leading minus for
            // the pasted values of the signed boxes, counts as acceptable input.
            return !reg.IsMatch(text);
        }

        // Force only numeric (and negative symbol) allowed in a text box
        private void ForceNumericInputNegative(object sender, TextCompositionEventArgs e)
        {
            // Gates single keystrokes in the signed boxes, whose arrow and minus key handling is
            // NumericNegativeTextbox_PreviewKeyDown.
            e.Handled = IsTextNotNumericNegative(e.Text);
        }
        private void ForceNumericPastingNegative(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                if (IsTextNotNumericNegative(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }
        private bool IsTextNotNumericNegative(string text)
        {
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("-|\\d+");
            return !reg.IsMatch(text);
        }

        // Force only valid gamma syntax
        private void ForceGammaInput(object sender, TextCompositionEventArgs e)
        {
            // Gates each typed piece of text for the gamma box through IsGammaNotNumeric.
            e.Handled = IsGammaNotNumeric(e.Text);
        }
        private void ForceGammaPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                if (IsGammaNotNumeric(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }
        private bool IsGammaNotNumeric(string text)
        {
            // Anchored pattern of digits with at most one dot; the empty string also matches. For
            // example "1.25" passes and "1.2.5" is rejected. Typed text is tested one keystroke at
            // a time, so a single "." gets through.
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("^\\d*\\.?\\d*$");
            return !reg.IsMatch(text);
        }

        // Read the current settings and save them for use ...
        private void ReadCurrentSettings()
        {
            // The orientation counts as landscape only when Landscape is checked and Portrait is
            // not; with both cleared, as after SetToDefaults, it counts as portrait.
            ZControl.LandscapeImage = (rdoLandscape.IsChecked.Value && !rdoPortrait.IsChecked.Value);
            // The size is clamped to 200 through 1000, and an empty box gives 640. For example
            // "150" renders at 200 while the box still shows 150, and "1200" renders at 1000.
            if (string.IsNullOrWhiteSpace(txtCustomSize.Text))
            {
                ZControl.OutputSize = 640;
            }
            else if (int.Parse(txtCustomSize.Text) < 200)
            {
                ZControl.OutputSize = 200;
            }
            else if (int.Parse(txtCustomSize.Text) > 1000)
            {
                ZControl.OutputSize = 1000;
            }
            else
            {
                ZControl.OutputSize = int.Parse(txtCustomSize.Text);
            }
            // Slider values are copied as they are; only quality is cast to int.
            ZControl.QualityCompression = (int)sldQuality.Value;
            ZControl.Brightness = sldBrightness.Value;
            ZControl.Contrast = sldContrast.Value;
            ZControl.Red = sldRed.Value;
            ZControl.Green = sldGreen.Value;
            ZControl.Blue = sldBlue.Value;
            ZControl.Gamma = sldGamma.Value;
            // The dropdown maps to speeds 1.8 through 2.2 in steps of 0.1, with 2.0 for any other
            // index; LoadSource applies the reverse mapping.
            switch (ddlRotateSpeed.SelectedIndex)
            {
                case 0:
                    ZControl.RotateSpeed = 1.8;
                    break;
                case 1:
                    ZControl.RotateSpeed = 1.9;
                    break;
                case 2:
                    ZControl.RotateSpeed = 2.0;
                    break;
                case 3:
                    ZControl.RotateSpeed = 2.1;
                    break;
                case 4:
                    ZControl.RotateSpeed = 2.2;
                    break;
                default:
                    ZControl.RotateSpeed = 2.0;
                    break;
            }
            // NormalRepeat is the loop mode and is true only when Loop is checked and Pan is not.
            ZControl.NormalRepeat = (rdoLoop.IsChecked.Value && !rdoPan.IsChecked.Value);
            ZControl.Autoplay = chkAutoPlay.IsChecked.Value;
            ZControl.Reverse = chkReverse.IsChecked.Value;
            ZControl.Inertia = chkInertia.IsChecked.Value;
            ZControl.Easing = chkEasing.IsChecked.Value;
            ZControl.HandCursor = chkHandCursor.IsChecked.Value;
            ZControl.ToolbarHover = ddlToolBar.SelectedIndex == 1;

            // Check hotspots ...
            foreach (ImageHolder image in ZControl.Images)
            {
                // The first enabled hotspot found in any frame marks hotspots as configured. The
                // break ends only the loop over that frame's hotspots, but the configured size is
                // recorded only the first time, so a later pass cannot move it.
                foreach (HotspotInfo h in image.hsFrameInfo.Hotspots)
                {
                    if (h.Enabled)
                    {
                        // Saved hotspots were placed at the saved output size.
                        if (!ZControl.HotspotsConfigured) ZControl.HotspotsConfiguredSize = ZControl.OutputSize;
                        ZControl.HotspotsConfigured = true;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Fills ZControl's crop box. tempMode is true for the rotator preview, GIF and upload
        /// renders and false for final processing.
        /// </summary>
        private void ReadImageControlSettings(bool tempMode)
        {
            // Without a cropper the box starts at 0,0. In temp mode it is the whole preview
            // bitmap; in final mode it is an output-sized box with the image's aspect ratio.
            if (_cropper == null)
            {
                ZControl.cropLeft = 0;
                ZControl.cropTop = 0;
                if (tempMode)
                {
                    if (ZControl.PreviewImageDisplay != null)
                    {
                        ZControl.cropRight = ZControl.PreviewImageDisplay.Width;
                        ZControl.cropBottom = ZControl.PreviewImageDisplay.Height;
                    }
                }
                else
                {
                    // Reset crop values to render image without cropping ...
                    if (ZControl.PreviewImageDisplay != null)
                    {
                        // Integer arithmetic truncates. A landscape 1024x683 display at output
                        // size 640 gives right 640 and bottom 640*683/1024 = 426; a portrait
                        // 683x1024 at 500 gives right 500*683/1024 = 333 and bottom 500.
                        if (ZControl.LandscapeImage)
                        {
                            ZControl.cropRight = ZControl.OutputSize;
                            ZControl.cropBottom = ZControl.OutputSize * ZControl.PreviewImageDisplay.Height / ZControl.PreviewImageDisplay.Width;
                        }
                        else
                        {
                            ZControl.cropRight = ZControl.OutputSize * ZControl.PreviewImageDisplay.Width / ZControl.PreviewImageDisplay.Height;
                            ZControl.cropBottom = ZControl.OutputSize;
                        }
                    }
                }
            }
            else
            {
                // With a cropper its rectangle is taken as it is for temp renders and for sizes up
                // to 640 landscape or 480 portrait; larger final sizes scale it by OutputSize/640
                // or OutputSize/480. For example landscape 800 gives a multiplier of 1.25, so a
                // left edge of 100 becomes 125.
                if (tempMode || (ZControl.LandscapeImage && ZControl.OutputSize <= 640) || (!ZControl.LandscapeImage && ZControl.OutputSize <= 480))
                {
                    ZControl.cropLeft = (int)_cropper.ClippingRectangle.Left;
                    ZControl.cropTop = (int)_cropper.ClippingRectangle.Top;
                    ZControl.cropRight = (int)_cropper.ClippingRectangle.Right;
                    ZControl.cropBottom = (int)_cropper.ClippingRectangle.Bottom;
                }
                else
                {
                    double multiplier = 1;
                    if (ZControl.LandscapeImage) multiplier = (double)ZControl.OutputSize / (double)640;
                    else multiplier = (double)ZControl.OutputSize / (double)480;
                    ZControl.cropLeft = (int)(_cropper.ClippingRectangle.Left * multiplier);
                    ZControl.cropTop = (int)(_cropper.ClippingRectangle.Top * multiplier);
                    ZControl.cropRight = (int)(_cropper.ClippingRectangle.Right * multiplier);
                    ZControl.cropBottom = (int)(_cropper.ClippingRectangle.Bottom * multiplier);
                }
            }
        }

        // Process the images when requested ...
        private void ProcessImages(object sender, RoutedEventArgs e)
        {
            // Show message and go ...
            ReadCurrentSettings();
            // Final processing uses the output-scaled crop box, unlike the temp renders.
            ReadImageControlSettings(false);
            if (string.IsNullOrWhiteSpace(ZControl.SourceDirectory))
            {
                System.Windows.MessageBox.Show("You must select a Source Directory before you can process images.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (string.IsNullOrWhiteSpace(ZControl.OutputDirectory))
            {
                System.Windows.MessageBox.Show("You must select a destination directory before you can process images.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Reset the progress bar and show everything ...
                List<ImageHolder> processList = ZControl.Images.Where(i => i.IsSelected).ToList();
                pgbProcessImages.Visibility = Visibility.Visible;
                pgbProcessImages.Minimum = 0;
                pgbProcessImages.Maximum = processList.Count();
                btnProcessImages.IsEnabled = false;
                lblMessage.Text = "Processing Images...";
                this.Refresh();

                // Create the Background worker to run the go ...
                BackgroundWorker imageworker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
                imageworker.DoWork += new DoWorkEventHandler(imageworker_DoWork);
                imageworker.ProgressChanged += new ProgressChangedEventHandler(imageworker_ProgressChanged);
                imageworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(imageworker_RunWorkerCompleted);
                // The list is copied with ToList before the worker starts, so later checkbox
                // changes do not affect this run.
                imageworker.RunWorkerAsync(processList);
            }
        }
        /// <summary>
        /// Runs on a pool thread. It renders the main-frame thumbnail first and then each selected
        /// frame, numbered from 1 in the order InFrameOrder returns.
        /// </summary>
        private void imageworker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Get the passed details ...
            BackgroundWorker worker = sender as BackgroundWorker;
            // false is the flag final processing passes; the rotator preview, GIF and upload
            // renders pass true to every ZControl call here.
            ZControl.CreateDestinationDirectories(false);
            // The final size is cleared before the thumbnail step, which sets it again for the
            // frames that follow.
            ZControl.FinalHeight = 0;
            ZControl.FinalWidth = 0;
            int i = 1;
            List<ImageHolder> imageList = (List<ImageHolder>)e.Argument;

            // Create thumbnail first to get width and height set ...
            ZControl.GenerateThumbnail(ZControl.MainImage.Name, false);

            // Now go through process; the frames are numbered 1 up in frame order ..
            foreach (ImageHolder item in ZControl.InFrameOrder(imageList))
            {
                // The number passed is the frame's position in the output sequence, not its
                // position in the source folder; the same number goes to ReportProgress.
                ZControl.GenerateResizedImage(item.Name, i, false);
                worker.ReportProgress(i);
                i++;
            }
        }
        private void imageworker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int count = e.ProgressPercentage;
            pgbProcessImages.Value = count;
            // The message shows the current frame number against the bar maximum, the number of
            // selected frames.
            lblMessage.Text = "Processing Image " + count + " of " + pgbProcessImages.Maximum + "...";
            this.Refresh();
        }
        /// <summary>
        /// After a successful run the rotator page is written and copied on the UI thread; on error
        /// none of these steps run and the button is enabled again.
        /// </summary>
        private void imageworker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                pgbProcessImages.Visibility = Visibility.Collapsed;
                btnProcessImages.IsEnabled = true;
                lblMessage.Text = "Images Not Processed";
                System.Windows.MessageBox.Show("The images could not be processed.\r\n\r\n" + e.Error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Finish the rotator stuff ...
            ZControl.EmitDHTML(false);
            ZControl.CopyDHTML(false);

            // Set the progress bar back to invisible ..
            pgbProcessImages.Visibility = Visibility.Collapsed;
            btnProcessImages.IsEnabled = true;
            lblMessage.Text = "Images Processed";
            this.Refresh();

            // The embed code: an iframe of the viewer's size showing the output's rotator.html,
            // for a page that sits beside the output folder.
            if (chkCopyEmbed.IsChecked == true)
            {
                // The frame adds 16 to the crop box on each axis: a crop of 0..640 by 0..426 gives
                // width 656 and height 442, and the folder name is URL-escaped.
                System.Windows.Clipboard.SetText("<iframe src=\"" + Uri.EscapeDataString(new DirectoryInfo(ZControl.OutputDirectory).Name) + "/rotator.html\" width=\""
                    + (ZControl.cropRight - ZControl.cropLeft + 16) + "\" height=\"" + (ZControl.cropBottom - ZControl.cropTop + 16)
                    + "\" frameborder=\"0\" scrolling=\"no\"></iframe>");
            }

            // Check and see if we need to open the folder ...
            if (ZPSettings.OpenFolderAfterWork)
            {
                // The output folder path is quoted so paths with spaces reach Explorer as one
                // argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + ZControl.OutputDirectory + "\""
                });
            }
        }

        // Load Preview info ...
        private void LoadPreview(object sender, RoutedEventArgs e)
        {
            // The button toggles: while a rotator preview is showing, a click turns it off and
            // shows the cropper and its controls again.
            if (PreviewLoaded)
            {
                DisableRotatorPreview();
                if (_cropper != null)
                {
                    _cropper.Visibility = Visibility.Visible;
                }
                ShowImageControls();
            }
            else
            {
                // Load default file
                ReadCurrentSettings();
                // The preview renders with the temp crop box, where an adorner rectangle is used
                // without scaling.
                ReadImageControlSettings(true);
                if (string.IsNullOrWhiteSpace(ZControl.SourceDirectory))
                {
                    System.Windows.MessageBox.Show("You must select a Source Directory.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    // The crop controls are hidden while the preview renders and come back in the
                    // completion handler only on error, or when the preview is stopped later.
                    HideImageControls();
                    // Reset the progress bar and show everything ...
                    List<ImageHolder> processList = ZControl.Images.Where(i => i.IsSelected).ToList();
                    pgbPreview.Visibility = Visibility.Visible;
                    pgbPreview.Minimum = 0;
                    pgbPreview.Maximum = processList.Count();
                    btnLoadPreview.IsEnabled = false;
                    lblMessage.Text = "Loading Rotator Preview...";

                    // Create the Background worker to run the go ...
                    BackgroundWorker previewWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
                    previewWorker.DoWork += new DoWorkEventHandler(previewWorker_DoWork);
                    previewWorker.ProgressChanged += new ProgressChangedEventHandler(previewWorker_ProgressChanged);
                    previewWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(previewWorker_RunWorkerCompleted);
                    previewWorker.RunWorkerAsync(processList);
                }
            }
        }
        /// <summary>
        /// Renders the selected frames into the temp output folder. Besides LoadPreview,
        /// UploadFiles also runs this method as the first stage of an upload, where its progress
        /// goes to uImageWorker_ProgressChanged instead.
        /// </summary>
        private void previewWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Get the passed details ...
            BackgroundWorker worker = sender as BackgroundWorker;
            ZControl.CreateDestinationDirectories(true);
            ZControl.FinalHeight = 0;
            ZControl.FinalWidth = 0;
            int i = 1;
            List<ImageHolder> imageList = (List<ImageHolder>)e.Argument;

            // Create thumbnail first to get width and height set ...
            ZControl.GenerateThumbnail(ZControl.MainImage.Name, true);

            // Now go through process; the frames are numbered 1 up in frame order ..
            foreach (ImageHolder item in ZControl.InFrameOrder(imageList))
            {
                ZControl.GenerateResizedImage(item.Name, i, true);
                worker.ReportProgress(i);
                i++;
            }
        }
        /// <summary>
        /// The preview bar counts finished frames, with its maximum set to the number of selected
        /// frames.
        /// </summary>
        private void previewWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int value = e.ProgressPercentage;
            pgbPreview.Value = value;
            this.Refresh();
        }
        /// <summary>
        /// On error the button and crop controls come back, and the still preview stays visible
        /// because it was never hidden.
        /// </summary>
        private void previewWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                pgbPreview.Visibility = Visibility.Collapsed;
                btnLoadPreview.IsEnabled = true;
                ShowImageControls();
                lblMessage.Text = "Preview Not Loaded";
                System.Windows.MessageBox.Show("The preview could not be loaded.\r\n\r\n" + e.Error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The cropper sits on imgPreview, which is hidden below, so it is collapsed while the
            // rotator shows.
            if (_cropper != null) _cropper.Visibility = Visibility.Collapsed;
            // Hide the progress bar ..
            pgbPreview.Visibility = Visibility.Collapsed;
            btnLoadPreview.IsEnabled = true;
            lblMessage.Text = "Preview Loaded";
            this.Refresh();

            // Finish the rotator stuff ...
            ZControl.EmitDHTML(true);
            ZControl.CopyDHTML(true);

            // Turn the rotator on ...
            imgPreview.Visibility = Visibility.Hidden;
            dhtmlHostHolder.Visibility = Visibility.Visible;
            // Script errors in the rotator page are suppressed, so no error dialogs pop up from
            // the browser.
            dhtmlHost.ScriptErrorsSuppressed = true;
            // Remove(0, 3) strips the drive prefix, for example "D:\", and the rest is reached
            // through that drive's admin share (d$) on the local machine.
            dhtmlHost.Navigate(new Uri(("file://127.0.0.1/" + ZControl.TempOutputDirectory[0] + "$/" + ZControl.TempOutputDirectory.Remove(0, 3) + "\\rotator.html")));
            // The browser holder takes the size of the last still preview.
            dhtmlHostHolder.Width = (int)PreviewWidth;
            dhtmlHostHolder.Height = (int)PreviewHeight;
            lblPreviewButton.Text = "Stop Rotator Preview";
            PreviewLoaded = true;
        }

        // FTP upload needed info ...
        private void SetFTPSettings(object sender, RoutedEventArgs e)
        {
            // The overlay covers the main window while the modal FTP settings dialog is open.
            bdrFullOverlay.Visibility = Visibility.Visible;
            FtpSettingsWindow sw = new FtpSettingsWindow();
            sw.ShowDialog();
            bdrFullOverlay.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Checks on the UI thread run in order: a source folder, saved FTP settings, a reachable
        /// server, a valid path and a products folder. Each failure shows a message and returns
        /// before anything is changed on the server.
        /// </summary>
        private void UploadFiles(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ZControl.SourceDirectory))
            {
                System.Windows.MessageBox.Show("You must select a Source Directory before files can be uploaded.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Check for FTP Settings ...
                FtpSettings ftpSettings = FtpSettings.GetInfo();
                if (ftpSettings == null || string.IsNullOrWhiteSpace(ftpSettings.Host))
                {
                    System.Windows.MessageBox.Show("FTP information must be set before files can be uploaded.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    // Check Host Connection ...
                    string fullServerPath = "ftp://" + ftpSettings.Host + ":" + (string.IsNullOrWhiteSpace(ftpSettings.Port) ? "21" : ftpSettings.Port);
                    NetworkCredential ftpCredentials = new NetworkCredential(
                        string.IsNullOrWhiteSpace(ftpSettings.Username) ? "" : ftpSettings.Username,
                        string.IsNullOrWhiteSpace(ftpSettings.Password) ? "" : ftpSettings.Password);
                    // Listing the server root is used as a connection test; the response is closed
                    // at once because only success matters.
                    FtpWebRequest serverHostTest = (FtpWebRequest)FtpWebRequest.Create(fullServerPath);
                    serverHostTest.Method = WebRequestMethods.Ftp.ListDirectory;
                    serverHostTest.Credentials = ftpCredentials;
                    try
                    {
                        WebResponse response = serverHostTest.GetResponse();
                        response.Close();
                    }
                    catch
                    {
                        System.Windows.MessageBox.Show("A connection to the FTP server could not be made.\r\nPlease check your settings.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Check given path ...
                    FtpWebRequest serverPathTest = (FtpWebRequest)FtpWebRequest.Create(fullServerPath + ftpSettings.Path);
                    serverPathTest.Method = WebRequestMethods.Ftp.ListDirectory;
                    serverPathTest.Credentials = ftpCredentials;
                    try
                    {
                        WebResponse response = serverPathTest.GetResponse();
                        response.Close();
                    }
                    catch
                    {
                        System.Windows.MessageBox.Show("The defined path could not be found.\r\nPlease check your settings.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Check for 'BrideZo/products' path and get listing if all good
                    FtpWebRequest serverFolders = (FtpWebRequest)FtpWebRequest.Create(fullServerPath + ftpSettings.Path + "/BrideZo/products");
                    serverFolders.Method = WebRequestMethods.Ftp.ListDirectory;
                    serverFolders.Credentials = ftpCredentials;
                    string[] folders = null;
                    try
                    {
                        WebResponse response = serverFolders.GetResponse();
                        StreamReader sr = new StreamReader(response.GetResponseStream());
                        string directoryRaw = sr.ReadToEnd();
                        folders = directoryRaw.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        response.Close();
                    }
                    catch
                    {
                        System.Windows.MessageBox.Show("The required 'BrideZo/products' folders could not be found.\r\nPlease check your server.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // All tests passed.  Now get folder for upload ...
                    ReadCurrentSettings();
                    ReadImageControlSettings(true);
                    if (string.IsNullOrWhiteSpace(ZControl.SourceDirectory))
                    {
                        System.Windows.MessageBox.Show("You must select a Source Directory.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        // Cancelling the folder name dialog leaves without uploading.
                        FolderNameDialog fnd = new FolderNameDialog();
                        fnd.ShowDialog();
                        if (fnd.DialogResult.HasValue && fnd.DialogResult.Value)
                        {
                            // Check for old folder ...
                            targetFolder = fnd.FolderName;
                            // Only an exact match against a listed name counts as an existing
                            // folder.
                            if (folders.Contains(targetFolder))
                            {
                                switch (System.Windows.MessageBox.Show("That folder already exists on the server.\r\nOverwrite the current folder and files?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning))
                                {
                                    case MessageBoxResult.Yes:
                                        try
                                        {
                                            // Yes removes the whole remote folder, recursively,
                                            // before the new upload; any failure aborts the
                                            // upload.
                                            FTPDeleteAllInFolder(fullServerPath + ftpSettings.Path + "/BrideZo/products/" + targetFolder, ftpCredentials);
                                        }
                                        catch
                                        {
                                            System.Windows.MessageBox.Show("The FTP server is unavailable or the account proved does not have proper permissions.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                                            return;
                                        }
                                        break;
                                    case MessageBoxResult.No:
                                    default:
                                        return;
                                }
                            }

                            // All set.  Upload the files ...
                            btnLoadPreview.IsEnabled = false;
                            // From here the overlay and wait window stay up until
                            // imageUploader_RunWorkerCompleted clears them.
                            bdrFullOverlay.Visibility = Visibility.Visible;
                            SetMessage("Uploading Images...");
                            waitWindow = new PleaseWait("Uploading Images...");
                            waitWindow.Show();

                            // Start the FTP upload ...
                            // Reset the progress bar and show everything ...
                            List<ImageHolder> processList = ZControl.Images.Where(i => i.IsSelected).ToList();
                            imageCount = processList.Count;
                            BackgroundWorker imageUploaderWorker = new BackgroundWorker { WorkerReportsProgress = true };
                            // Stage one reuses the preview renderer to write the selected frames
                            // into the temp output folder; its completion handler starts the
                            // transfer.
                            imageUploaderWorker.DoWork += new DoWorkEventHandler(previewWorker_DoWork);
                            imageUploaderWorker.ProgressChanged += new ProgressChangedEventHandler(uImageWorker_ProgressChanged);
                            imageUploaderWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(uImageWorker_RunWorkerCompleted);
                            imageUploaderWorker.RunWorkerAsync(processList);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Empties and removes a remote folder depth first. Entries containing a dot are deleted as
        /// files and every other entry is treated as a subfolder and recursed into; the folder
        /// itself is removed last because it is empty by then. For example "rotator.html" is
        /// deleted, while "images" is recursed into.
        /// </summary>
        private void FTPDeleteAllInFolder(string path, NetworkCredential ftpCredentials)
        {
            // First check all file names ...
            FtpWebRequest folderRequest = (FtpWebRequest)FtpWebRequest.Create(path);
            folderRequest.Method = WebRequestMethods.Ftp.ListDirectory;
            folderRequest.Credentials = ftpCredentials;
            // Any FTP error here throws to the caller; UploadFiles catches it and stops.
            WebResponse folderResponse = folderRequest.GetResponse();
            StreamReader sr = new StreamReader(folderResponse.GetResponseStream());
            string[] directoryResults = sr.ReadToEnd().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            folderResponse.Close();

            // Now delete the files first and wheck directories ...
            foreach (string fileName in directoryResults)
            {
                if (fileName.Contains('.'))
                {
                    FtpWebRequest deleteFileRequest = (FtpWebRequest)FtpWebRequest.Create(path + "/" + fileName);
                    deleteFileRequest.Method = WebRequestMethods.Ftp.DeleteFile;
                    deleteFileRequest.Credentials = ftpCredentials;
                    WebResponse deleteFileResponse = deleteFileRequest.GetResponse();
                    deleteFileResponse.Close();
                }
                else
                {
                    FTPDeleteAllInFolder(path + "/" + fileName, ftpCredentials);
                }
            }

            // Now delete the folder we just emptied ....
            FtpWebRequest deleteFolderRequest = (FtpWebRequest)FtpWebRequest.Create(path);
            deleteFolderRequest.Method = WebRequestMethods.Ftp.RemoveDirectory;
            deleteFolderRequest.Credentials = ftpCredentials;
            WebResponse deleteFolderResponse = deleteFolderRequest.GetResponse();
            deleteFolderResponse.Close();
        }
        /// <summary>
        /// During rendering the wait window shows the current frame against the selected frame
        /// count.
        /// </summary>
        private void uImageWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int imageNo = e.ProgressPercentage;
            waitWindow.UpdateProgress(imageNo, imageCount);
        }
        /// <summary>
        /// Stage two: when rendering succeeded, the rotator page is written into the temp output
        /// folder and the transfer worker is started.
        /// </summary>
        private void uImageWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A rendering error ends the upload before any transfer starts.
            if (e.Error != null)
            {
                imageUploader_RunWorkerCompleted(sender, e);
                return;
            }
            // Finish the rotator stuff ...
            ZControl.EmitDHTML(true);
            ZControl.CopyDHTML(true);

            BackgroundWorker imageUploaderWorker = new BackgroundWorker { WorkerReportsProgress = true };
            imageUploaderWorker.DoWork += new DoWorkEventHandler(imageUploader_DoWork);
            imageUploaderWorker.ProgressChanged += new ProgressChangedEventHandler(imageUploader_ProgressChanged);
            imageUploaderWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(imageUploader_RunWorkerCompleted);
            imageUploaderWorker.RunWorkerAsync();
        }
        /// <summary>
        /// Runs on a pool thread. It first mirrors the temp output folder to the remote target,
        /// leaving out any folder named "images", and then creates the images folder and uploads
        /// its files one by one with progress.
        /// </summary>
        private void imageUploader_DoWork(object sender, DoWorkEventArgs e)
        {
            // Make sure we can read everything
            BackgroundWorker worker = (BackgroundWorker)sender;
            // The transfer source is the temp output folder filled by stage one.
            DirectoryInfo destination = new DirectoryInfo(ZControl.TempOutputDirectory);
            DirectoryInfo[] folders = destination.GetDirectories();
            FtpSettings ftpSettings = FtpSettings.GetInfo();
            // FTP settings are read again here because this runs on another thread after the
            // checks in UploadFiles.
            string fullServerPath = "ftp://" + ftpSettings.Host + ":" + (string.IsNullOrWhiteSpace(ftpSettings.Port) ? "21" : ftpSettings.Port);
            NetworkCredential ftpCredentials = new NetworkCredential(
                string.IsNullOrWhiteSpace(ftpSettings.Username) ? "" : ftpSettings.Username,
                string.IsNullOrWhiteSpace(ftpSettings.Password) ? "" : ftpSettings.Password);

            // Upload all types of things ..
            FTPUploadAllInFolder(destination, fullServerPath + ftpSettings.Path + "/BrideZo/products/" + targetFolder, ftpCredentials);

            // Upload the image in a default way ...
            foreach (DirectoryInfo folder in folders)
            {
                // Only a top-level folder named "images" gets this per-file upload with progress;
                // FTPUploadAllInFolder leaves out every folder with that name.
                if (folder.Name == "images")
                {
                    // Create the directory ...
                    FtpWebRequest imgDirRequest = (FtpWebRequest)FtpWebRequest.Create(fullServerPath + ftpSettings.Path + "/BrideZo/products/" + targetFolder + "/" + folder.Name);
                    imgDirRequest.Method = WebRequestMethods.Ftp.MakeDirectory;
                    imgDirRequest.Credentials = ftpCredentials;
                    WebResponse response = imgDirRequest.GetResponse();
                    response.Close();

                    // Go through files and upload ...
                    int i = 1;
                    FileInfo[] images = folder.GetFiles();
                    foreach (FileInfo img in images)
                    {
                        // Progress counts files in the images folder and is shown against
                        // imageCount, the number of selected frames.
                        worker.ReportProgress(i);
                        i++;
                        FtpWebRequest fileRequest = (FtpWebRequest)FtpWebRequest.Create(fullServerPath + ftpSettings.Path + "/BrideZo/products/" + targetFolder + "/" + folder.Name + "/" + img.Name);
                        fileRequest.Method = WebRequestMethods.Ftp.UploadFile;
                        fileRequest.Credentials = ftpCredentials;
                        // Each file is read whole into memory, its length is set, and the request
                        // stream is closed before GetResponse finishes the transfer.
                        byte[] fileContents = System.IO.File.ReadAllBytes(img.FullName);
                        fileRequest.ContentLength = fileContents.Length;
                        Stream fileContent = fileRequest.GetRequestStream();
                        fileContent.Write(fileContents, 0, fileContents.Length);
                        fileContent.Close();
                        WebResponse fileResponse = fileRequest.GetResponse();
                        fileResponse.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Creates the remote folder, uploads its files, then recurses into subfolders, building
        /// each remote path from the folder names. A folder named "images" at any depth is left out
        /// together with its contents, including the top folder if it has that name.
        /// </summary>
        internal void FTPUploadAllInFolder(DirectoryInfo folder, string uploadPath, NetworkCredential ftpCredentials)
        {
            // Ignore images
            if (folder.Name != "images")
            {
                // Create the directory ...
                FtpWebRequest dirRequest = (FtpWebRequest)FtpWebRequest.Create(uploadPath);
                // A server refuses MakeDirectory when the folder already exists, which would throw
                // here; UploadFiles deletes an existing target folder before this runs.
                dirRequest.Method = WebRequestMethods.Ftp.MakeDirectory;
                dirRequest.Credentials = ftpCredentials;
                WebResponse response = dirRequest.GetResponse();
                response.Close();
                // Check the files to upload ...
                FileInfo[] files = folder.GetFiles();
                foreach (FileInfo fileInfo in files)
                {
                    FtpWebRequest fileRequest = (FtpWebRequest)FtpWebRequest.Create(uploadPath + "/" + fileInfo.Name);
                    fileRequest.Method = WebRequestMethods.Ftp.UploadFile;
                    fileRequest.Credentials = ftpCredentials;
                    byte[] fileContents = System.IO.File.ReadAllBytes(fileInfo.FullName);
                    fileRequest.ContentLength = fileContents.Length;
                    Stream fileContent = fileRequest.GetRequestStream();
                    fileContent.Write(fileContents, 0, fileContents.Length);
                    fileContent.Close();
                    WebResponse fileResponse = fileRequest.GetResponse();
                    fileResponse.Close();
                }
                // Go into subfolders ...
                DirectoryInfo[] Subfolders = folder.GetDirectories();
                foreach (var folders in Subfolders)
                {
                    FTPUploadAllInFolder(folders, uploadPath + "/" + folders.Name, ftpCredentials);
                }
            }
        }
        /// <summary>
        /// The message shows the file number in the images folder against the selected frame count.
        /// </summary>
        private void imageUploader_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int imageNo = e.ProgressPercentage;
            SetMessage("Uploading Image " + imageNo + " of " + imageCount + "...");
        }
        private void imageUploader_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // This handler runs only after the upload worker finishes; an exception there
            // arrives here through e.Error and is reported instead of success.
            SetMessage(e.Error == null ? "All Files Uploaded" : "Upload Failed");
            waitWindow.Close();
            btnLoadPreview.IsEnabled = true;
            bdrFullOverlay.Visibility = Visibility.Hidden;
            if (e.Error != null) System.Windows.MessageBox.Show("The files could not be uploaded.\r\n\r\n" + e.Error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Unit Settings and Control pop ups
        private void ConfigureUnit(object sender, RoutedEventArgs e)
        {
            // The overlay dims the main window while the modal unit dialog is open; the dialog
            // receives the shared ZSettings object.
            bdrFullOverlay.Visibility = Visibility.Visible;
            BrideZoUnitSettingsWindow cuSettings = new BrideZoUnitSettingsWindow(ZSettings);
            cuSettings.ShowDialog();
            bdrFullOverlay.Visibility = Visibility.Hidden;
        }
        private void ControlUnit(object sender, RoutedEventArgs e)
        {
            bdrFullOverlay.Visibility = Visibility.Visible;
            BrideZoUnitControlWindow cuControl = new BrideZoUnitControlWindow(ZSettings);
            cuControl.ShowDialog();
            bdrFullOverlay.Visibility = Visibility.Hidden;
        }

        // Save the settings in the source directory file ....
        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // The UI is read into ZControl first so the saved file matches the controls.
            ReadCurrentSettings();
            if (string.IsNullOrWhiteSpace(ZControl.SourceDirectory))
            {
                System.Windows.MessageBox.Show("You must select a Source Directory before you can save settings.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Every option the loader restores is saved here, along with the source folder.
                BrideZoSettings settings = new BrideZoSettings
                {
                    SourceDirectory = ZControl.SourceDirectory,
                    OutputDirectory = ZControl.OutputDirectory,
                    Watermark = ZControl.Watermark,
                    OutputSize = ZControl.OutputSize,
                    RotateSpeed = ZControl.RotateSpeed,
                    Is360Mode = ZControl.NormalRepeat,
                    Reverse = ZControl.Reverse,
                    Autoplay = ZControl.Autoplay,
                    Inertia = ZControl.Inertia,
                    Easing = ZControl.Easing,
                    HandCursor = ZControl.HandCursor,
                    ToolbarHover = ZControl.ToolbarHover,
                    Quality = ZControl.QualityCompression,
                    Brightness = ZControl.Brightness,
                    Contrast = ZControl.Contrast,
                    Red = ZControl.Red,
                    Green = ZControl.Green,
                    Blue = ZControl.Blue,
                    Gamma = ZControl.Gamma,
                    HotspotInfos = new List<HotspotFrameInfo>()
                };
                // Hotspot data is saved only when configured, one entry per frame in current
                // order; reloading matches entries to frames by position.
                if (ZControl.HotspotsConfigured)
                {
                    foreach (ImageHolder image in ZControl.Images)
                    {
                        settings.HotspotInfos.Add(image.hsFrameInfo);
                    }
                }
                // The confirmation message says the file is saved in the source folder, where
                // LoadSource looks for Settings.xml.
                settings.SaveInfo();
                System.Windows.MessageBox.Show("Your settings have been saved to your Source Directory.", "Save Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // Crop the image being worked with ...
        private void StartCrop(object sender, RoutedEventArgs e)
        {
            // Starting a crop discards hotspot configuration and any earlier crop, each only after
            // the user confirms.
            ReadCurrentSettings();
            if (string.IsNullOrWhiteSpace(ZControl.SourceDirectory))
            {
                System.Windows.MessageBox.Show("You must select a Source Directory before you can crop the images.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                if (ZControl.HotspotsConfigured)
                {
                    MessageBoxResult result = System.Windows.MessageBox.Show("Cropping the image will remove all Hotspot configuration.\r\nDo you wish to continue?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Hand);
                    if (result == MessageBoxResult.Yes)
                    {
                        ZControl.ClearHotspots();
                    }
                    else return;
                }
                if (CropLoaded || CropApplied)
                {
                    MessageBoxResult result = System.Windows.MessageBox.Show("This will reset the current cropping job.\r\nDo you wish to continue?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Hand);
                    if (result != MessageBoxResult.Yes) return;
                }
                // Stop the rotator if needed ...
                if (PreviewLoaded)
                {
                    DisableRotatorPreview();
                }
                // Clear cropper if needed, this is a restart
                ClearCrop();
                // The adorner is added only when imgPreview has a laid-out size, because its
                // rectangle starts at 0,0 and covers the whole displayed image.
                if (imgPreview.ActualWidth > 0 && imgPreview.ActualHeight > 0)
                {
                    // Get the actual size of the image ...
                    Rect actualRect = new Rect(0, 0, imgPreview.ActualWidth, imgPreview.ActualHeight);

                    // Add the cropping control ...
                    _cropper = new CroppingAdorner(imgPreview, actualRect);
                    _cropper.Width = imgPreview.ActualWidth;
                    _cropper.Height = imgPreview.ActualHeight;
                    if (_cropFill == null)
                    {
                        Color color = Color.FromRgb(0, 0, 0);
                        // Alpha 200 out of 255 darkens the area outside the crop rectangle while
                        // leaving the image visible.
                        color.A = 200;
                        _cropFill = new SolidColorBrush(color);
                    }
                    _cropper.Fill = _cropFill;
                    _cropper.CropChanged += new RoutedEventHandler(_cropper_CropChanged);
                    // The adorner lives in imgPreview's adorner layer, which is where ClearCrop
                    // removes it from.
                    AdornerLayer.GetAdornerLayer(imgPreview).Add(_cropper);
                    CropLoaded = true;
                    stpCropControls.Visibility = Visibility.Visible;
                    lblCropSize.Foreground = previewTextBrush;
                    // Called once directly with null arguments so the size labels show a value
                    // before the first drag.
                    _cropper_CropChanged(null, null);
                }
            }
        }
        /// <summary>
        /// Does nothing unless a crop is being edited; an applied crop stays until another crop
        /// starts, the size changes, or a new folder is loaded.
        /// </summary>
        private void CancelCrop(object sender, RoutedEventArgs e)
        {
            if (CropLoaded)
            {
                ClearCrop();
            }
        }
        /// <summary>
        /// Freezes the crop: the handles are hidden and the overlay switches to the preview
        /// background colour, so the preview looks like the cropped output.
        /// </summary>
        private void ApplyCrop(object sender, RoutedEventArgs e)
        {
            // Put cropping stuff away ...
            if (stpCropControls != null) stpCropControls.Visibility = Visibility.Hidden;
            _cropper.HideThumbs();
            // Make sure background matches what we would render ...
            _cropper.Fill = previewBackgroundBrush;
            _cropper.ExpandOverlay();
            // Force a border for this ...
            bdrPreviewOver.Visibility = Visibility.Visible;
            // The extra border is 2 units larger than the image and uses the background brush.
            bdrPreviewOver.Width = imgPreview.Width + 2;
            bdrPreviewOver.Height = imgPreview.Height + 2;
            bdrPreviewOver.BorderBrush = previewBackgroundBrush;
            CropLoaded = false;
            CropApplied = true;
        }
        /// <summary>
        /// Shows the crop size in output pixels using the same scaling as ReadImageControlSettings,
        /// but reading the radios and the size box directly. An empty box means 640 for landscape
        /// and 500 for portrait. For example landscape at 800 gives a multiplier of 1.25, so a
        /// 0..512 wide rectangle reads 640.
        /// </summary>
        private void _cropper_CropChanged(object sender, RoutedEventArgs e)
        {
            // Set size of crop ...
            bool isLandscape = (rdoLandscape.IsChecked.Value && !rdoPortrait.IsChecked.Value);
            int left = 0, top = 0, right = 0, bottom = 0;
            int outputSize = 0;
            if (string.IsNullOrWhiteSpace(txtCustomSize.Text)) outputSize = isLandscape ? 640 : 500;
            else outputSize = int.Parse(txtCustomSize.Text);
            if (isLandscape && outputSize <= 640 || !isLandscape && outputSize <= 480)
            {
                left = (int)_cropper.ClippingRectangle.Left;
                top = (int)_cropper.ClippingRectangle.Top;
                right = (int)_cropper.ClippingRectangle.Right;
                bottom = (int)_cropper.ClippingRectangle.Bottom;
            }
            else
            {
                double multiplier = 1;
                if (ZControl.LandscapeImage) multiplier = (double)outputSize / (double)640;
                else multiplier = (double)outputSize / (double)480;
                left = (int)(_cropper.ClippingRectangle.Left * multiplier);
                top = (int)(_cropper.ClippingRectangle.Top * multiplier);
                right = (int)(_cropper.ClippingRectangle.Right * multiplier);
                bottom = (int)(_cropper.ClippingRectangle.Bottom * multiplier);
            }
            lblCropWidth.Text = (right - left).ToString();
            lblCropHeight.Text = (bottom - top).ToString();
        }
        /// <summary>
        /// Removes the adorner and resets both crop flags. StartCrop, a size change and a new
        /// folder call this.
        /// </summary>
        private void ClearCrop()
        {
            if (_cropper != null)
            {
                AdornerLayer.GetAdornerLayer(imgPreview).Remove(_cropper);
                _cropper = null;
            }
            CropLoaded = false;
            CropApplied = false;
            if (stpCropControls != null) stpCropControls.Visibility = Visibility.Hidden;
            if (bdrPreviewOver != null) bdrPreviewOver.Visibility = Visibility.Hidden;
        }

        // Hotspot configuration ...
        private void SetHotspots(object sender, RoutedEventArgs e)
        {
            // Settings are read first so the hotspot window works at the current output size.
            ReadCurrentSettings();
            if (string.IsNullOrWhiteSpace(ZControl.SourceDirectory))
            {
                System.Windows.MessageBox.Show("You must select a Source Directory before you can configure Hotspots.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Do some work first to make it look like there are images ...
                bdrFullOverlay.Visibility = Visibility.Visible;
                // Hotspots are repositioned before the window opens; after it closes, hotspots are
                // marked as configured at the current size, whatever the user did in the window.
                ZControl.RepositionHotspots();
                hotspotWindow = new HotspotWindow(ZControl.Images, ZControl.OutputSize);
                hotspotWindow.ShowDialog();
                ZControl.HotspotsConfigured = true;
                ZControl.HotspotsConfiguredSize = ZControl.OutputSize;
                bdrFullOverlay.Visibility = Visibility.Hidden;
            }
        }

        // Watermark
        private void SetWatermark(object sender, RoutedEventArgs e)
        {
            ReadCurrentSettings();
            if (string.IsNullOrWhiteSpace(ZControl.SourceDirectory))
            {
                System.Windows.MessageBox.Show("You must select a Source Directory before you can set the Watermark.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                bdrFullOverlay.Visibility = Visibility.Visible;
                textWindow = new TextInputWindow("Set Watermark", "Watermark", ZControl.Watermark, "This text will be watermarked over the processed images.");
                // The watermark changes only when the dialog returns true.
                if (textWindow.ShowDialog() == true)
                {
                    ZControl.Watermark = textWindow.FinalInput;
                }
                bdrFullOverlay.Visibility = Visibility.Hidden;
            }
        }

        // Reset everything back to initial values on request ...
        private void SetToDefaults(object sender, EventArgs e)
        {
            // Returns the window to the start state: no preview, empty folders and the default
            // value of every option.
            ZControl.PreviewImageOriginal = null;
            ZControl.PreviewImageDisplay = null;
            btnProcessImages.IsEnabled = false;
            btnLoadPreview.IsEnabled = false;
            ReloadPreviewImage();

            // Reset controls ...
            btnSaveSettings.IsEnabled = false;
            txtSourceDir.Text = "";
            ZControl.SourceDirectory = "";
            txtOutputDir.Text = "";
            ZControl.OutputDirectory = "";
            // Both orientation radios are cleared, so the size handlers skip their preset tables
            // and ReadCurrentSettings treats the orientation as portrait.
            rdoLandscape.IsChecked = false;
            rdoPortrait.IsChecked = false;
            ddlHighQuality.SelectedIndex = 1;
            // An empty size box makes ReadCurrentSettings use 640.
            txtCustomSize.Text = "";
            ddlRotateSpeed.SelectedIndex = 2;
            rdoLoop.IsChecked = true;
            rdoPan.IsChecked = false;
            chkReverse.IsChecked = false;
            chkAutoPlay.IsChecked = false;
            chkInertia.IsChecked = true;
            chkEasing.IsChecked = true;
            chkHandCursor.IsChecked = true;
            ddlToolBar.SelectedIndex = 0;
            sldQuality.Value = 75;
            sldBrightness.Value = 0;
            sldContrast.Value = 0;
            sldRed.Value = 0;
            sldGreen.Value = 0;
            sldBlue.Value = 0;
            sldGamma.Value = 1;
        }

        // Quit ...
        private void QuitProgram(object sender, EventArgs e)
        {
            Application.Current.Shutdown();
        }

        // Preview background ...
        private void ChangePreviewBackground(object sender, RoutedEventArgs e)
        {
            // The menu item's header text is used as the colour name.
            string color = "";
            if (sender is MenuItem) color = ((MenuItem)sender).Header.ToString();
            SetPreviewBackground(color);
        }
        /// <summary>
        /// Matching ignores case; "white" and "black" pick fixed colours and anything else,
        /// including empty, picks the default grey of 89, 89, 89. Text is white on dark backgrounds
        /// and black on white.
        /// </summary>
        private void SetPreviewBackground(string color)
        {
            if (string.IsNullOrWhiteSpace(color)) color = "";
            color = color.ToLower();
            if (color == "white")
            {
                previewBackgroundBrush = new SolidColorBrush(Colors.White);
                bdrPreview.Background = previewBackgroundBrush;
                previewTextBrush = new SolidColorBrush(Colors.Black);
                mckPreviewBackgroundWhite.IsChecked = true;
                mckPreviewBackgroundDefault.IsChecked = false;
                mckPreviewBackgroundBlack.IsChecked = false;
            }
            else if (color == "black")
            {
                previewBackgroundBrush = new SolidColorBrush(Colors.Black);
                bdrPreview.Background = previewBackgroundBrush;
                previewTextBrush = new SolidColorBrush(Colors.White);
                mckPreviewBackgroundBlack.IsChecked = true;
                mckPreviewBackgroundDefault.IsChecked = false;
                mckPreviewBackgroundWhite.IsChecked = false;
            }
            else
            {
                previewBackgroundBrush = new SolidColorBrush(Color.FromRgb(89, 89, 89));
                bdrPreview.Background = previewBackgroundBrush;
                previewTextBrush = new SolidColorBrush(Colors.White);
                mckPreviewBackgroundDefault.IsChecked = true;
                mckPreviewBackgroundBlack.IsChecked = false;
                mckPreviewBackgroundWhite.IsChecked = false;
            }
            // Update Settings and set objects that use this ...
            ZPSettings.PreviewBackground = color;
            // The lowercased name is saved on every call, including the one from the constructor.
            ZPSettings.SaveInfo();
            // An editable crop updates its label colour, and an applied crop updates its overlay
            // fill and border, so both stay in step with the new background.
            if (CropLoaded) lblCropSize.Foreground = previewTextBrush;
            if (CropApplied)
            {
                _cropper.Fill = previewBackgroundBrush;
                bdrPreviewOver.BorderBrush = previewBackgroundBrush;
            }
        }
        private void mckOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // The preference is toggled and saved, and the menu check is then set from the stored
            // value.
            ZPSettings.OpenFolderAfterWork = !ZPSettings.OpenFolderAfterWork;
            ZPSettings.SaveInfo();
            mckOpenFolder.IsChecked = ZPSettings.OpenFolderAfterWork;
        }

        // Create an animated gif for the user
        private void CreateGif_Click(object sender, RoutedEventArgs e)
        {
            ReadCurrentSettings();
            // The GIF uses the temp crop box and needs both a source and a destination folder.
            ReadImageControlSettings(true);
            if (string.IsNullOrWhiteSpace(ZControl.SourceDirectory))
            {
                System.Windows.MessageBox.Show("You must select a Source Directory.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (string.IsNullOrWhiteSpace(ZControl.OutputDirectory))
            {
                System.Windows.MessageBox.Show("You must select a Destination Directory.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                bdrFullOverlay.Visibility = Visibility.Visible;
                waitWindow = new PleaseWait("Saving Gif...");
                waitWindow.Show();
                List<ImageHolder> processList = ZControl.Images.Where(i => i.IsSelected).ToList();
                lblMessage.Text = "Saving Gif...";
                // Create the Background worker to run the go ...
                BackgroundWorker gifWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
                gifWorker.DoWork += new DoWorkEventHandler(gifWorker_DoWork);
                // No progress handler is attached, so the ReportProgress calls in gifWorker_DoWork
                // update nothing on screen.
                gifWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(gifWorker_RunWorkerCompleted);
                gifWorker.RunWorkerAsync(processList);
            }
        }
        /// <summary>
        /// Renders the selected frames in the same way as the preview worker, then builds the
        /// animated GIF from them on the same pool thread.
        /// </summary>
        private void gifWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Get the passed details ...
            BackgroundWorker worker = sender as BackgroundWorker;
            ZControl.CreateDestinationDirectories(true);
            ZControl.FinalHeight = 0;
            ZControl.FinalWidth = 0;
            int i = 1;
            List<ImageHolder> imageList = (List<ImageHolder>)e.Argument;

            // Create thumbnail first to get width and height set ...
            ZControl.GenerateThumbnail(ZControl.MainImage.Name, true);

            // Now go through process; the frames are numbered 1 up in frame order ..
            foreach (ImageHolder item in ZControl.InFrameOrder(imageList))
            {
                ZControl.GenerateResizedImage(item.Name, i, true);
                worker.ReportProgress(i);
                i++;
            }

            // Finish the gif ...
            ZControl.EmitGif(false);
        }
        private void gifWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The result label, the overlay and the wait window are reset on both outcomes before
            // the result message is shown.
            lblMessage.Text = e.Error == null ? "Gif Saved" : "Gif Not Saved";
            this.Refresh();
            waitWindow.Close();
            bdrFullOverlay.Visibility = Visibility.Hidden;
            if (e.Error != null) System.Windows.MessageBox.Show("The animated gif could not be saved.\r\n\r\n" + e.Error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            else System.Windows.MessageBox.Show("The animated gif has been saved to your Destination Directory.", "Save Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // About Popup
        private void About_Click(object sender, RoutedEventArgs e)
        {
            // The overlay covers the main window while the modal About window is open.
            bdrFullOverlay.Visibility = Visibility.Visible;
            AboutWindow about = new AboutWindow();
            about.ShowDialog();
            bdrFullOverlay.Visibility = Visibility.Hidden;
        }
    }
}
