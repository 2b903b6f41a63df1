/*
 * Turns a set of still images into a web-based rotating viewer and an animated GIF, keeping every
 * setting in fields that the UI writes and the export steps read. Imported images are downscaled
 * into a temp source folder. ProcessImage applies colour adjustments, a watermark and a resize.
 * The result is cropped and written as numbered JPEG frames, and a page, a settings.xml and the
 * viewer scripts are written next to them. Each export step takes tempMode to choose between the
 * temp output folder and the chosen output folder. CreateImage raises FinalWidth and FinalHeight
 * to the crop size, and the HTML and settings emitters read those values afterwards, so frames are
 * generated before the page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using Brush = System.Drawing.Brush;
using Color = System.Drawing.Color;
using FontStyle = System.Drawing.FontStyle;
using Point = System.Windows.Point;

namespace BrideZo
{
	public class BrideZoControl
	{
		#region Private Fields
		
		/// <summary>
		/// Folder paths filled in by InitTempDirectories or by the caller; the temp folders all
		/// live under the application data folder.
		/// </summary>
		private string _tempMainDirectory,
				  _sourceDirectory,
				  _tempSourceDirectory,
				  _outputDirectory,
				  _tempOutputDirectory,
				  _watermark;
		/// <summary>
		/// NormalRepeat picks the viewer script and continuous mode, and without it the GIF plays
		/// forward and then backward. LandscapeImage decides whether OutputSize sets the width or
		/// the height.
		/// </summary>
		private bool  _normalRepeat,
				  _landscapeImage;
		/// <summary>
		/// OutputSize is the target length, in pixels, of the side chosen by LandscapeImage.
		/// QualityCompression is passed as the JPEG encoder quality level.
		/// </summary>
		private int _outputSize,
				_qualityCompression;
		/// <summary>
		/// Colour adjustments read by ProcessImage; all zero with gamma 1.0 leaves the pixels
		/// untouched.
		/// </summary>
		private double _brightness,
				   _contrast,
				   _red,
				   _green,
				   _blue,
				   _gamma;
		/// <summary>
		/// Size of the exported view; CreateImage and RepositionHotspots only ever raise these to
		/// the crop size, never lower them.
		/// </summary>
		private int _finalWidth,
				_finalHeight;
		/// <summary>
		/// Written into settings.xml as the autoplay speed and mapped to a GIF frame delay by
		/// EmitGif.
		/// </summary>
		private double _rotateSpeed;
		/// <summary>
		/// Viewer options written into settings.xml as flags or chosen values.
		/// </summary>
		private bool _autoplay,
				  _reverse,
				  _inertia,
				  _easing,
				  _handCursor,
				  _toolbarHover;
		/// <summary>
		/// Crop rectangle in pixels of the processed image, given as edges; widths and heights are
		/// derived as right minus left and bottom minus top.
		/// </summary>
		private int _cropLeft, 
				_cropTop,
				_cropRight,
				_cropBottom;
		/// <summary>
		/// Set while hotspots exist; HotspotsConfiguredSize holds the OutputSize they were placed
		/// at, which RepositionHotspots compares against.
		/// </summary>
		private bool _hotspotsConfigured;
		private int _hotspotsConfiguredSize;
		/// <summary>
		/// Every imported image, selected or not, in import order.
		/// </summary>
		private List<ImageHolder> _images;
		private ImageHolder _mainImage;
		/// <summary>
		/// The unchanged main image and its processed copy shown as the preview; both are replaced
		/// together when MainImage changes.
		/// </summary>
		private Bitmap _previewImageOriginal,
				   _previewImageDisplay;

		#endregion

		#region Public methods and Properties

		#region Properties

		internal string TempMainDirectory
		{
			get { return this._tempMainDirectory; }
			set { this._tempMainDirectory = value; }
		}

		internal string SourceDirectory
		{
			get { return this._sourceDirectory; }
			set { this._sourceDirectory = value; }
		}

		internal string TempSourceDirectory
		{
			get { return this._tempSourceDirectory; }
			set { this._tempSourceDirectory = value; }
		}

		internal  string OutputDirectory
		{
			get { return this._outputDirectory; }
			set { this._outputDirectory = value; }
		}

		internal string TempOutputDirectory
		{
			get { return this._tempOutputDirectory; }
			set { this._tempOutputDirectory = value; }
		}

		internal string Watermark
		{
			get { return this._watermark; }
			set { this._watermark = value; }
		}

		internal bool NormalRepeat
		{
			get { return this._normalRepeat; }
			set { this._normalRepeat = value; }
		}

		internal bool LandscapeImage
		{
			get { return this._landscapeImage; }
			set { this._landscapeImage = value; }
		}

		internal int OutputSize
		{
			get { return this._outputSize; }
			set { this._outputSize = value; }
		}

		internal int QualityCompression
		{
			get { return this._qualityCompression; }
			set { this._qualityCompression = value; }
		}

		internal double Brightness
		{
			get { return this._brightness; }
			set { this._brightness = value; }
		}

		internal double Contrast
		{
			get { return this._contrast; }
			set { this._contrast = value; }
		}

		internal double Red
		{
			get { return this._red; }
			set { this._red = value; }
		}

		internal double Green
		{
			get { return this._green; }
			set { this._green = value; }
		}

		internal double Blue
		{
			get { return this._blue; }
			set { this._blue = value; }
		}

		internal double Gamma
		{
			get { return this._gamma; }
			set { this._gamma = value; }
		}

		internal int FinalWidth
		{
			get { return this._finalWidth; }
			set { this._finalWidth = value; }
		}

		internal int FinalHeight
		{
			get { return this._finalHeight; }
			set { this._finalHeight = value; }
		}

		internal double RotateSpeed
		{
			get { return this._rotateSpeed; }
			set { this._rotateSpeed = value; }
		}

		internal bool Autoplay
		{
			get { return this._autoplay; }
			set { this._autoplay = value; }
		}

		internal bool Reverse
		{
			get { return this._reverse; }
			set { this._reverse = value; }
		}

		internal bool Inertia
		{
			get { return this._inertia; }
			set { this._inertia = value; }
		}

		internal bool Easing
		{
			get { return this._easing; }
			set { this._easing = value; }
		}

		internal bool HandCursor
		{
			get { return this._handCursor; }
			set { this._handCursor = value; }
		}

		internal bool ToolbarHover
		{
			get { return this._toolbarHover; }
			set { this._toolbarHover = value; }
		}

		internal int cropLeft
		{
			get { return this._cropLeft; }
			set { this._cropLeft = value; }
		}

		internal int cropTop
		{
			get { return this._cropTop; }
			set { this._cropTop = value; }
		}

		internal int cropRight
		{
			get { return this._cropRight; }
			set { this._cropRight = value; }
		}

		internal int cropBottom
		{
			get { return this._cropBottom; }
			set { this._cropBottom = value; }
		}

		internal bool HotspotsConfigured
		{
			get { return this._hotspotsConfigured; }
			set { this._hotspotsConfigured = value; }
		}
		
		internal int HotspotsConfiguredSize
		{
			get { return this._hotspotsConfiguredSize; }
			set { this._hotspotsConfiguredSize = value; }
		}

		internal List<ImageHolder> Images
		{
			get { return this._images; }
			set { this._images = value; }
		}

		/// <summary>
		/// Selecting a main image unlocks each holder's buttons and reloads both preview bitmaps
		/// from that image's temp file. Setting null only clears the field and keeps the old
		/// previews.
		/// </summary>
		internal ImageHolder MainImage
		{
			get { return _mainImage; }
			set
			{
				_mainImage = value;
				if (_mainImage != null)
				{
					foreach (ImageHolder imageHold in Images)
					{
						imageHold.btnMainImage.IsEnabled = true;
						imageHold.chkSelector.IsEnabled = true;
					}

					// The previous pair is disposed so the old temp file is released.
					PreviewImageOriginal?.Dispose();
					PreviewImageDisplay?.Dispose();
					PreviewImageOriginal = new Bitmap(_mainImage.UriSource.LocalPath);
					// The display copy starts unprocessed; UpdatePreviewImage replaces it with an
					// adjusted version.
					PreviewImageDisplay = (Bitmap)PreviewImageOriginal.Clone();
				}
			}
		}

		internal Bitmap PreviewImageOriginal
		{
			get { return this._previewImageOriginal; }
			set { this._previewImageOriginal = value; }
		}

		internal Bitmap PreviewImageDisplay
		{
			get { return this._previewImageDisplay; }
			set { this._previewImageDisplay = value; }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Temp folders are emptied or created on construction, so files left in them from an
		/// earlier run are gone.
		/// </summary>
		public BrideZoControl()
		{
			Images = new List<ImageHolder>();
			InitTempDirectories();
		}

		#endregion

		/// <summary>
		/// Rebuilds the preview from the untouched original each time, so adjustments never stack.
		/// It uses tempMode true, which caps the result at 640 wide or 480 high. Nothing happens
		/// until a main image is set.
		/// </summary>
		internal void UpdatePreviewImage()
		{
			if (PreviewImageOriginal != null)
			{
				PreviewImageDisplay?.Dispose();
				PreviewImageDisplay = ProcessImage(PreviewImageOriginal, true);
			}
		}

		#endregion

		/// <summary>
		/// Returns a new bitmap the caller must dispose. The input is cloned, so the caller's
		/// bitmap is never changed. Colours are adjusted, the watermark is drawn, and the result is
		/// scaled to the target size. In tempMode the size is capped to preview bounds.
		/// </summary>
		private Bitmap ProcessImage(Bitmap image, bool tempMode)
		{
			using Bitmap outputImage = (Bitmap)image.Clone();

			// Brightness, Contrast and RGB Color
			if ((Brightness != 0) || (Contrast != 0) || (Red != 0) || (Green != 0) || (Blue != 0) || (Gamma != 1.0))
			{
				// Contrast is a percentage turned into a squared factor: Contrast 20 gives 1.2
				// squared, which is 1.44. Contrast -100 gives 0, which flattens every channel to
				// mid grey before the colour offsets.
				double c = (100 + Contrast) / 100;
				c *= c;

				LockBitmap lbm_in = new LockBitmap(outputImage);
				lbm_in.LockBits();

				// A one-byte placeholder; the table is only read when gamma differs from 1.0, and
				// then it is replaced by the full 256-entry table.
				byte[] GammaArray = new byte[1];
				if (Gamma != 1.0)
				{
					// Avoid zero gamma
					if (Gamma == 0) GammaArray = CreateGammaArray(0.05); else GammaArray = CreateGammaArray(Gamma);
				}

				// Worked channel with brightness 0, contrast factor 1.44 and value 200: 200/255 is
				// 0.784, minus .5 is 0.284, times 1.44 is 0.409, plus .5 is 0.909, times 255 is
				// 231.9. That is stored as 231, because the byte cast truncates.
				for (int w = 0; w < lbm_in.Width; w++)
				{
					for (int h = 0; h < lbm_in.Height; h++)
					{
						// Brightness, Contrast, R, G, B
						// The following formula increases/decreases contrast, relative to a value of 127 in 'white space'.
						// 1. pixel + brightness
						// 2. pixel/255( range 0 - 1 )
						// 3. pixel - .5( range -.5 - .5 )
						// 4. pixel *= contrast( range -.5 * contrast - .5 * contrast )
						// 5. pixel += .5( range .5( 1 - contrast ) - .5( 1 + contrast ) )
						// 6. pixel *= 255( range 127( 1 - contrast ) - 127( 1 + contrast ) )
						// 7. pixel += red, green, blue
						// 8. truncate pixel if out of range

						Color pixel = lbm_in.GetPixel(w, h);

						double red = pixel.R + Brightness;
						red /= 255.0;
						red -= .5;
						red *= c;
						red += .5;
						red *= 255;
						red += Red;
						// Clamping keeps the value inside 0..255, which also makes it a valid
						// index into the 256-entry gamma table below.
						if (red < 0) red = 0;
						if (red > 255) red = 255;

						double green = pixel.G + Brightness;
						green /= 255.0;
						green -= .5;
						green *= c;
						green += .5;
						green *= 255;
						green += Green;
						if (green < 0) green = 0;
						if (green > 255) green = 255;

						double blue = pixel.B + Brightness;
						blue /= 255.0;
						blue -= .5;
						blue *= c;
						blue += .5;
						blue *= 255;
						blue += Blue;
						if (blue < 0) blue = 0;
						if (blue > 255) blue = 255;

						// Exact comparison with 1.0 matches the guard above, so the one-byte
						// placeholder table is never indexed.
						if (Gamma == 1.0)
							lbm_in.SetPixel(w, h, Color.FromArgb((byte)red, (byte)green, (byte)blue));
						else
							lbm_in.SetPixel(w, h, Color.FromArgb(GammaArray[(int)red], GammaArray[(int)green], GammaArray[(int)blue]));
					}
				}
				lbm_in.UnlockBits();
			}

			// Watermarking
			WatermarkImage(outputImage);

			// Image resizing
			int tmpOutputSize = OutputSize;

			// Preview caps: a wide image may be at most 640 wide and a tall or square one at most
			// 480 high. Example: an 800x600 image, portrait mode and OutputSize 600 gives
			// 600*800/600 = 800, which is over 640. The size becomes 640/800*600 = 480, which
			// yields 640x480.
			if (tempMode == true)
			{
				if (outputImage.Width > outputImage.Height)
				{
					if (LandscapeImage)
					{
						if (OutputSize > 640) tmpOutputSize = 640;
					}
					else
					{
						// Integer arithmetic here: the product is computed before dividing, so the
						// fraction is dropped only at the end.
						if (OutputSize * outputImage.Width / outputImage.Height > 640)
							tmpOutputSize = (int)((float)640 / outputImage.Width * outputImage.Height);
					}
				}
				else
				{
					if (LandscapeImage)
					{
						// Example: a 600x800 image in landscape mode with OutputSize 600 gives
						// 600*800/600 = 800, which is over 480. The size becomes 480/800*600 =
						// 360, so the output is 360 wide and 480 high.
						if (OutputSize * outputImage.Height / outputImage.Width > 480)
							tmpOutputSize = (int)((float)480 / outputImage.Height * outputImage.Width);
					}
					else
					{
						if (OutputSize > 480) tmpOutputSize = 480;
					}
				}
			}

			int TargetWidth;
			int TargetHeight;

			// The other side follows the source aspect ratio with integer division, so it is
			// rounded down.
			if (LandscapeImage)
			{
				TargetWidth = tmpOutputSize;
				TargetHeight = tmpOutputSize * outputImage.Height / outputImage.Width;
			}
			else
			{
				TargetHeight = tmpOutputSize;
				TargetWidth = tmpOutputSize * outputImage.Width / outputImage.Height;
			}

			// The caller owns this bitmap; the default interpolation of a fresh Graphics is used
			// for the scale.
			Bitmap tmpBitmap = new Bitmap(TargetWidth, TargetHeight);
			using Graphics tmpGphx = Graphics.FromImage(tmpBitmap);
			tmpGphx.DrawImage(outputImage, 0, 0, TargetWidth, TargetHeight);

			return tmpBitmap;
		}

		/// <summary>
		/// Builds a lookup table mapping each channel value i to 255*(i/255)^(1/gamma), rounded and
		/// capped at 255. With gamma 2 the value 64 maps to about 127.8+0.5, which is 128, so
		/// values above 1 brighten the midtones.
		/// </summary>
		private byte[] CreateGammaArray(double color)
		{
			byte[] gammaArray = new byte[256];
			for (int i = 0; i < 256; ++i)
			{
				gammaArray[i] = (byte)Math.Min(255, (int)((255.0 * Math.Pow(i / 255.0, 1.0 / color)) + 0.5));
			}
			return gammaArray;
		}

		internal void InitTempDirectories()
		{
			// Root under the user's application data folder; Temp beneath it is wiped on every
			// call.
			string tempDirPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/BrideZo";

			// Clear temp directory if exist
			TempMainDirectory = tempDirPath + "/Temp";
			DirectoryInfo dir = new DirectoryInfo(TempMainDirectory);
			// An existing Temp folder is emptied rather than removed, and the subfolders are
			// created again below.
			if (dir.Exists)
			{
				DirectoryInfo[] subDirs = dir.GetDirectories();
				foreach (DirectoryInfo subDir in subDirs)
				{
					subDir.Delete(true);
				}

				FileInfo[] filesInfo = dir.GetFiles();
				foreach (FileInfo subFile in filesInfo)
				{
					subFile.Delete();
				}
			}
			else
			{
				// Create temp directory if not exist
				if (!Directory.Exists(tempDirPath))
					Directory.CreateDirectory(tempDirPath);

				Directory.CreateDirectory(TempMainDirectory);
			}

			// Create necessary temp subdirs
			TempSourceDirectory = TempMainDirectory + "/Source";
			// CreateDirectory does nothing when the folder already exists, so these lines hold in
			// both branches.
			Directory.CreateDirectory(TempSourceDirectory);

			TempOutputDirectory = TempMainDirectory + "/Output";
			Directory.CreateDirectory(TempOutputDirectory);
		}

		/// <summary>
		/// Each file is scaled to 640 pixels wide, keeping its aspect ratio, and saved into the
		/// temp source folder under its own name. A 1280x960 source gives a ratio of 0.5 and a
		/// 640x480 copy. Every later step reads these copies instead of the originals, and a second
		/// file with the same name overwrites the first copy. A holder pointing at the copy is
		/// appended to Images.
		/// </summary>
		internal void ImportSourceImages(FileInfo[] files)
		{
			foreach (FileInfo file in files)
			{
				Bitmap srcImg = new Bitmap(file.FullName);

				// Resize source image to a width of 640
				float ratio = (float)640 / srcImg.Width;
				int newWidth = (int)(srcImg.Width * ratio);
				int newHeight = (int)(srcImg.Height * ratio);

				// The temp copy keeps the original file name, and later steps look images up by
				// this name.
				string tgtImageFileName = TempSourceDirectory + "/" + file.Name;
				Bitmap tmpImg = new Bitmap(newWidth, newHeight);
				Graphics tmpGphx = Graphics.FromImage(tmpImg);
				tmpGphx.InterpolationMode = InterpolationMode.HighQualityBicubic;
				tmpGphx.DrawImage(srcImg, 0, 0, newWidth, newHeight);
				tmpGphx.Dispose();
				tmpImg.Save(tgtImageFileName);
				tmpImg.Dispose();
				srcImg.Dispose();

				// Load image into components
				Uri imageUri = new Uri(tgtImageFileName);
				// The holder refers to the temp copy, so MainImage and the preview load this
				// downscaled file.
				ImageHolder imageHolder = new ImageHolder(imageUri, file.Name);
				Images.Add(imageHolder);
			}
		}

		/// <summary>
		/// In tempMode the temp output folder is emptied first, so a preview never shows stale
		/// frames. It must exist already, which InitTempDirectories ensures. The real output folder
		/// keeps its contents, and files are overwritten by name. Both modes end with an images
		/// subfolder for the numbered frames.
		/// </summary>
		internal void CreateDestinationDirectories(bool tempMode)
		{
			string dirPath;
			if (tempMode)
			{
				dirPath = TempOutputDirectory;

				// Clean out previously generated files
				DirectoryInfo dir = new DirectoryInfo(TempOutputDirectory);
				// GetDirectories throws if the folder was removed since InitTempDirectories ran.
				DirectoryInfo[] subDirs = dir.GetDirectories();
				foreach (DirectoryInfo subDir in subDirs)
				{
					subDir.Delete(true);
				}

				FileInfo[] filesInfo = dir.GetFiles();
				foreach (FileInfo subFile in filesInfo)
				{
					subFile.Delete();
				}
			}
			else
			{
				dirPath = OutputDirectory;
			}

			// Creates the chosen folder and its images subfolder only when missing, so repeated
			// exports are harmless.
			if (!Directory.Exists(dirPath))
			{
				Directory.CreateDirectory(dirPath);
			}

			if (!Directory.Exists(dirPath + "\\images"))
			{
				Directory.CreateDirectory(dirPath + "\\images");
			}
		}

		/// <summary>
		/// Loads the temp copy of one image and writes it as frame number count. Both modes read
		/// from the temp source folder; only the size cap and the destination differ.
		/// </summary>
		internal void GenerateResizedImage(string fileName, int count, bool tempMode)
		{
			Bitmap oriImg = null;
			// The name must contain a dot; otherwise LastIndexOf returns -1 and Remove throws.
			string cleanFileName = fileName.Remove(fileName.LastIndexOf("."));
			// A failure while loading or writing this frame reaches the worker, which reports it
			// instead of emitting a settings.xml that lists the missing frame.
			try
			{
				if (tempMode)
				{
					oriImg = (Bitmap)System.Drawing.Image.FromFile(TempSourceDirectory + "\\" + fileName);
					int tmpOutputSize = OutputSize;

					// Same preview caps as ProcessImage: at most 640 wide for wide images and at
					// most 480 high for tall or square ones.
					if (oriImg.Width > oriImg.Height)
					{
						if (LandscapeImage)
						{
							if (OutputSize > 640) { tmpOutputSize = 640; }
						}
						else
						{
							if (OutputSize * oriImg.Width / oriImg.Height > 640)
								tmpOutputSize = (int)((float)640 / oriImg.Width * oriImg.Height);
						}
					}
					else
					{
						if (LandscapeImage)
						{
							if (OutputSize * oriImg.Height / oriImg.Width > 480)
								tmpOutputSize = (int)((float)480 / oriImg.Height * oriImg.Width);
						}
						else
						{
							if (OutputSize > 480) { tmpOutputSize = 480; }
						}
					}

					CreateImage(oriImg, cleanFileName, tmpOutputSize, count, TempOutputDirectory, tempMode);
				}
				else
				{
					// The final export starts from the same 640-wide temp copy, so OutputSize
					// above that width enlarges it.
					oriImg = (Bitmap)System.Drawing.Image.FromFile(TempSourceDirectory + "\\" + fileName);
					CreateImage(oriImg, cleanFileName, OutputSize, count, OutputDirectory, tempMode);
				}
			}
			finally
			{
				if (oriImg != null) oriImg.Dispose();
			}
		}

		/// <summary>
		/// Writes Preview.jpg from one image: processed, cut to the crop rectangle, and scaled so
		/// its width becomes 299 or 199 pixels. MainImage must be set, because its orientation
		/// picks the width.
		/// </summary>
		internal void GenerateThumbnail(string fileName, bool tempMode)
		{
			Bitmap oriImg = null;
			Bitmap preImg = null;
			string thumbDir = null;
			string cleanFileName = fileName.Remove(fileName.LastIndexOf("."));

			try
			{
				if (tempMode)
				{
					oriImg = (Bitmap)System.Drawing.Image.FromFile(TempSourceDirectory + "\\" + fileName);
					thumbDir = TempOutputDirectory;
				}
				else
				{
					oriImg = (Bitmap)System.Drawing.Image.FromFile(TempSourceDirectory + "\\" + fileName);
					thumbDir = OutputDirectory;
				}

				// Processed at the same size as the frames, so the crop rectangle, which is in
				// preview pixels in tempMode and in full-size output pixels otherwise, lines up.
				preImg = ProcessImage(oriImg, tempMode);
				IntPtr preHandle = preImg.GetHbitmap();
				CroppedBitmap cPreImg = new CroppedBitmap(Imaging.CreateBitmapSourceFromHBitmap(preHandle,
				IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()),
				new System.Windows.Int32Rect(cropLeft, cropTop, cropRight - cropLeft, cropBottom - cropTop));
				// The bitmap source holds its own copy, so the GDI handle is freed at once.
				DeleteObject(preHandle);

				// Example: a crop 598 wide with a landscape main image gives a scale of 299/598,
				// which is 0.5. Width is the bitmap source's width as a double, so the division is
				// not integer division.
				float scale = 1;
				if (MainImage.IsLandscape)
				{
					scale = (float)((300 - 1) / cPreImg.Width); // Scaling to fit 300 x 300
				}
				else
				{
					scale = (float)((200 - 1) / cPreImg.Width); // Scaling to fit 200 x 200
				}

				// The same factor is used on both axes, so height follows the crop's aspect ratio.
				TransformedBitmap tPreImg = new TransformedBitmap(cPreImg, new ScaleTransform(scale, scale));

				FileStream stream = new FileStream(thumbDir + "\\Preview.jpg", FileMode.Create);
				try
				{
					JpegBitmapEncoder encoder = new JpegBitmapEncoder();
					// JpegBitmapEncoder accepts quality levels from 1 to 100.
					encoder.QualityLevel = QualityCompression;
					encoder.Frames.Add(BitmapFrame.Create(tPreImg));
					encoder.Save(stream);
				}
				finally
				{
					if (preImg != null) preImg.Dispose();
					if (stream != null) stream.Dispose();
				}
			}
			finally
			{
				if (oriImg != null) oriImg.Dispose();
			}
		}

		/// <summary>
		/// Processes the source, cuts out the crop rectangle and saves it as the two-digit numbered
		/// JPEG in the images subfolder; count 3 gives 03.jpg and 100 gives 100.jpg. The crop
		/// rectangle must lie within the processed bitmap. FinalWidth and FinalHeight are raised to
		/// the crop size as a side effect.
		/// </summary>
		private void CreateImage(Bitmap sourceImage, string fileName, int targetWidth, int count, string directory, bool tempMode)
		{
			int TargetWidth;
			int TargetHeight;
			if (LandscapeImage)
			{
				TargetWidth = targetWidth;
				TargetHeight = targetWidth * sourceImage.Height / sourceImage.Width;
			}
			else
			{
				TargetHeight = targetWidth;
				TargetWidth = targetWidth * sourceImage.Width / sourceImage.Height;
			}

			// Raises the final size only; a larger value set elsewhere is kept.
			if (FinalWidth < (cropRight - cropLeft)) FinalWidth = cropRight - cropLeft;
			if (FinalHeight < (cropBottom - cropTop)) FinalHeight = cropBottom - cropTop;

			Bitmap outputImage = ProcessImage(sourceImage, tempMode);
			IntPtr outputHandle = outputImage.GetHbitmap();
			CroppedBitmap cOutputImage = new CroppedBitmap(Imaging.CreateBitmapSourceFromHBitmap(outputHandle,
				IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()),
				new System.Windows.Int32Rect(cropLeft, cropTop, cropRight - cropLeft, cropBottom - cropTop));
			DeleteObject(outputHandle);

			// FileMode.Create overwrites a frame with the same number from an earlier run.
			FileStream stream = new FileStream(directory + "\\images\\" + count.ToString("D2") + ".jpg", FileMode.Create);
			try
			{
				JpegBitmapEncoder encoder = new JpegBitmapEncoder();
				encoder.QualityLevel = QualityCompression;
				encoder.Frames.Add(BitmapFrame.Create(cOutputImage));
				encoder.Save(stream);
			}
			catch
			{
			}
			finally
			{
				// The processed bitmap is disposed here because ProcessImage hands ownership to
				// its caller.
				if (outputImage != null) outputImage.Dispose();
				if (stream != null) stream.Dispose();
			}
		}

		/// <summary>
		/// Frees the GDI bitmap that GetHbitmap creates; the managed Bitmap does not own that
		/// handle.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		private static extern bool DeleteObject(IntPtr hObject);

		/// <summary>
		/// Draws the watermark text onto the bitmap in place, in 16-point bold Calibri white at
		/// alpha 80 of 255. Text is centred horizontally and set at three quarters of the free
		/// vertical space. On a 640x480 image with text 26 high, it starts at y = (480-26)*3/4 =
		/// 340.5. Null or whitespace text leaves the image untouched.
		/// </summary>
		private void WatermarkImage(Bitmap imageToMark)
		{
			if (!string.IsNullOrWhiteSpace(Watermark))
			{
				Graphics g = Graphics.FromImage(imageToMark);
				Font font = null;
				Brush brush = null;
				
				try
				{
				   font = new Font("Calibri", 16, FontStyle.Bold,
					  GraphicsUnit.Point, ((byte)(0)));
				   brush = new SolidBrush(Color.FromArgb(80, Color.White));

				   SizeF stringSize = g.MeasureString(Watermark, font);
	   
				   g.DrawString(Watermark, font, brush,
					  new PointF((imageToMark.Width - stringSize.Width) / 2,
					  (imageToMark.Height - stringSize.Height) * 3 / 4));    
				}
				catch
				{ }
				finally
				{
				   if (brush != null) brush.Dispose();
				   if (font != null) font.Dispose();
				   if (g != null) g.Dispose();
				}
			}
		}

		/// <summary>
		/// Returns the first installed GDI+ encoder whose MIME type equals the argument exactly, or
		/// null when none matches.
		/// </summary>
		private ImageCodecInfo GetEncoderInfo(String mimeType)
		{
			int j;
			ImageCodecInfo[] encoders;
			encoders = ImageCodecInfo.GetImageEncoders();
			for (j = 0; j < encoders.Length; ++j)
			{
				if (encoders[j].MimeType == mimeType)
					return encoders[j];
			}
			return null;
		}
		
		/// <summary>
		/// Writes rotator.html into the chosen folder and then settings.xml through
		/// EmitDHTMLSettings, so the page and its settings always come together. The script file
		/// depends on NormalRepeat. The temp page also links Internal.css, which CopyDHTML copies
		/// only in tempMode. It sets the wrapper height to FinalHeight and binds a goFront link to
		/// frame 0.
		/// </summary>
		internal void EmitDHTML(bool tempMode)
		{
			string normalDirPath;
			string dTemplate;

			string srcJS = NormalRepeat ? "Expo360-1.js" : "Expo360-2.js";
			if (tempMode)
			{
				normalDirPath = TempOutputDirectory;
				dTemplate = 
					"<!DOCTYPE html>" +
					"<html>" +
					"<head>" +
					"<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">" +
					"<LINK REL=StyleSheet HREF=\"Internal.css\" TYPE=\"text/css\" MEDIA=screen>" +
					"<script type=\"text/javascript\" src=\"js/libraries/jquery.js\"></script>" +
					"<script type=\"text/javascript\" src=\"js/libraries/jquery.mobile.vmouse.js\"></script>" +
					"<script type=\"text/javascript\" src=\"js/libraries/jquery.mousewheel.min.js\"></script>" +
					"<script type=\"text/javascript\" src=\"js/pngFixer.js\"></script>" +
					"<script type=\"text/javascript\" src=\"js/buttons.js\"></script>" +
					"<script type=\"text/javascript\" src=\"js/" + srcJS + "\"></script>" +
					"<script type=\"text/javascript\">" +
					"jQuery(document).ready(function($) {" +
					"var expo = new Expo360({xml:\"settings.xml\", where:\"#viewer\"});" +
					"$(\"#goFront\").click(function(){expo.goTo(0);return false;});" +
					"});" +
					"</script>" +
					"</head>" +
					"<body scroll=\"no\">" +
					"<div class=\"wrapper\" style=\"height:" + FinalHeight + "px;\">" +
					"<div class=\"container\" style=\"height:" + FinalHeight + "px;\">" +
					"<div id=\"viewer\" style=\"position:relative;\"></div>" +
					"</div>" +
					"</div>" +
					"</body></html>";
			}
			else
			{
				normalDirPath = OutputDirectory;
				dTemplate =
					"<!DOCTYPE html>" +
					"<html>" +
					"<head>" +
					"<script type=\"text/javascript\" src=\"js/libraries/jquery.js\"></script>" +
					"<script type=\"text/javascript\" src=\"js/libraries/jquery.mobile.vmouse.js\"></script>" +
					"<script type=\"text/javascript\" src=\"js/libraries/jquery.mousewheel.min.js\"></script>" +
					"<script type=\"text/javascript\" src=\"js/pngFixer.js\"></script>" +
					"<script type=\"text/javascript\" src=\"js/buttons.js\"></script>" +
					"<script type=\"text/javascript\" src=\"js/" + srcJS + "\"></script>" +
					"<script type=\"text/javascript\">" +
					"jQuery(document).ready(function($) {" +
					"var expo = new Expo360({xml:\"settings.xml\", where:\"#viewer\"});" +
					"});" +
					"</script>" +
					"</head>" +
					"<body>" +
					"<div id=\"viewer\" style=\"position:relative;\"></div>" +
					"</body>" +
					"</html>";
			}

			// An existing rotator.html is replaced; StreamWriter with a path overwrites the file.
			StreamWriter templateWriter = new StreamWriter(normalDirPath + "\\rotator.html");
			templateWriter.Write(dTemplate);
			templateWriter.Close();
			templateWriter.Dispose();

			EmitDHTMLSettings(tempMode);
		}

		/// <summary>
		/// Orders the images as frames: from the start image to the end, then the ones before it.
		/// With 10 images and image 4 as the start, the frames come from images 4..10 followed by
		/// 1..3. Without the start image among them, the images keep their order.
		/// </summary>
		internal List<ImageHolder> InFrameOrder(List<ImageHolder> images)
		{
			// IndexOf returns -1 when MainImage is not in the list, or is null, and 0 when it is
			// first. In both cases the same list object comes back rather than a copy.
			int start = images.IndexOf(MainImage);
			return start > 0 ? images.Skip(start).Concat(images.Take(start)).ToList() : images;
		}

		/// <summary>
		/// Builds settings.xml for the viewer from the crop rectangle, the final size, the option
		/// flags and the selected images' hotspots, and writes it to the chosen folder.
		/// </summary>
		internal void EmitDHTMLSettings(bool tempMode)
		{
			StringBuilder xmlSetting = new StringBuilder();
			xmlSetting.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
			xmlSetting.AppendLine("<ProductViewer>");
			// The view size is the crop size, matching the frames that CreateImage writes.
			xmlSetting.AppendLine("<viewWidth>" + (cropRight - cropLeft) + "</viewWidth>");
			xmlSetting.AppendLine("<viewHeight>" + (cropBottom - cropTop) + "</viewHeight>");
			// Flags become 15 or 1 and 1 or 0 here, while other booleans below are written as
			// lower-case true or false.
			xmlSetting.AppendLine("<ease>" + (Easing ? "15" : "1") + "</ease>");
			xmlSetting.AppendLine("<padding_ease>2.5</padding_ease>");
			xmlSetting.AppendLine("<inertia>" + (Inertia ? "1" : "0") + "</inertia>");
			xmlSetting.AppendLine("<grab_hand_cursor>" + HandCursor.ToString().ToLower() + "</grab_hand_cursor>");
			xmlSetting.AppendLine("<mouse_wheel_function>zoom</mouse_wheel_function>");
			xmlSetting.AppendLine("<mouse_wheel_speed>0.2</mouse_wheel_speed>");
			xmlSetting.AppendLine("<maxZoom>1.75</maxZoom>");
			xmlSetting.AppendLine("<zoomSpeed>0.2</zoomSpeed>");
			xmlSetting.AppendLine("<zoomEase>10</zoomEase>");
			xmlSetting.AppendLine("<autoplay>" + Autoplay.ToString().ToLower() + "</autoplay>");
			// Invariant culture keeps a dot as the decimal separator whatever the machine's
			// locale.
			xmlSetting.AppendLine("<autoplaySpeed>" + RotateSpeed.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</autoplaySpeed>");
			xmlSetting.AppendLine("<continuous_mode>" + NormalRepeat.ToString().ToLower() + "</continuous_mode>");
			xmlSetting.AppendLine("<reverse>" + Reverse.ToString().ToLower() + "</reverse>");
			xmlSetting.AppendLine("<controls>");
			// Rotate and pan controls appear only for a view wider than tall and at least 300
			// wide. The zoom slider appears from 190 wide upward.
			if ((FinalWidth > FinalHeight) && (FinalWidth >= 300))
			{
				xmlSetting.AppendLine("<control>rotate</control>");
				xmlSetting.AppendLine("<control>pan</control>");
			}
			if (FinalWidth >= 190)
			{
				xmlSetting.AppendLine("<control>zoom-slider</control>");
			}
			xmlSetting.AppendLine("<control>left</control>");
			xmlSetting.AppendLine("<control>autoplay</control>");
			xmlSetting.AppendLine("<control>right</control>");
			xmlSetting.AppendLine("</controls>");
			xmlSetting.AppendLine("<panel>");
			// The panel is 20 pixels narrower than the view; the side margin below is 2 percent of
			// the view width, so 600 gives 12.
			xmlSetting.AppendLine("<width>" + (cropRight - cropLeft - 20).ToString() + "</width>");
			xmlSetting.AppendLine("<height>30</height>");
			xmlSetting.AppendLine("<xOffset>0</xOffset>");
			xmlSetting.AppendLine("<yOffset>-40</yOffset>");
			xmlSetting.AppendLine("<show>" + (ToolbarHover ? "roll_over" : "always") + "</show>");
			xmlSetting.AppendLine("<background_color>#666666</background_color>");
			xmlSetting.AppendLine("<background_alpha>0.4</background_alpha>");
			xmlSetting.AppendLine("<background_pattern>none</background_pattern>");
			xmlSetting.AppendLine("<round_corners>7</round_corners>");
			xmlSetting.AppendLine("<buttons_side_margin>" + ((int) ((cropRight - cropLeft) * 0.02)).ToString() + "</buttons_side_margin>");
			xmlSetting.AppendLine("<buttons_tween_time>500</buttons_tween_time>");
			xmlSetting.AppendLine("<ui_folder>js/ui_images/</ui_folder>");
			// Normal buttons are 8 percent of the view height, so 400 gives 32. Compact mode
			// shares the width left after 50 pixels among three buttons, so a FinalWidth of 170
			// gives 40.
			if (FinalWidth >= 190)
			{
				xmlSetting.AppendLine("<buttons_width>" + ((int)((cropBottom - cropTop) * 0.08)).ToString() + "</buttons_width>");
			}
			else // Button size during compact mode
			{
				xmlSetting.AppendLine("<buttons_width>" + ((FinalWidth - 50) / 3).ToString() + "</buttons_width>");
			}
			xmlSetting.AppendLine("<buttons_height>30</buttons_height>");
			xmlSetting.AppendLine("<divider_width>1</divider_width>");
			xmlSetting.AppendLine("<divider_height>30</divider_height>");
			xmlSetting.AppendLine("<slider_width>auto</slider_width>");
			xmlSetting.AppendLine("<slider_height>6</slider_height>");
			xmlSetting.AppendLine("<slider_background_color>#000000</slider_background_color>");
			xmlSetting.AppendLine("<slider_background_alpha>0.3</slider_background_alpha>");
			xmlSetting.AppendLine("<slider_background_pattern>none</slider_background_pattern>");
			xmlSetting.AppendLine("<slider_round_corners>2</slider_round_corners>");
			xmlSetting.AppendLine("<zoom_subbuttons_width>14</zoom_subbuttons_width>");
			xmlSetting.AppendLine("<zoom_subbuttons_height>14</zoom_subbuttons_height>");
			xmlSetting.AppendLine("<zoom_subbuttons_distance>12</zoom_subbuttons_distance>");
			xmlSetting.AppendLine("<dragger_width>36</dragger_width>");
			xmlSetting.AppendLine("<dragger_height>36</dragger_height>");
			xmlSetting.AppendLine("</panel>");
			xmlSetting.AppendLine("<loading>");
			xmlSetting.AppendLine("<loading_text>Loading #span#loaded_images/total_images#spanEnd#</loading_text>");
			xmlSetting.AppendLine("<background_color>#000000</background_color>");
			xmlSetting.AppendLine("<background_alpha>0.4</background_alpha>");
			xmlSetting.AppendLine("<background_pattern>none</background_pattern>");
			xmlSetting.AppendLine("<text_font>AllerRegular</text_font>");
			xmlSetting.AppendLine("<text_size>16</text_size>");
			xmlSetting.AppendLine("<text_color>#BBBBBB</text_color>");
			xmlSetting.AppendLine("<text_span_color>#FFFFFF</text_span_color>");
			xmlSetting.AppendLine("<text_background_color>#666666</text_background_color>");
			xmlSetting.AppendLine("<text_background_alpha>0.8</text_background_alpha>");
			xmlSetting.AppendLine("<text_background_pattern>none</text_background_pattern>");
			xmlSetting.AppendLine("<text_background_round_corner>5</text_background_round_corner>");
			xmlSetting.AppendLine("</loading>");

			// Tooltip texts, tooltip style and the one hotspot button type are written only while
			// hotspots are configured.
			if (HotspotsConfigured)
			{
				xmlSetting.AppendLine("<include_tooltips>true</include_tooltips>");
				xmlSetting.AppendLine("<tooltips_texts>");
				xmlSetting.AppendLine("<rotate>Rotate</rotate>");
				xmlSetting.AppendLine("<pan>Pan</pan>");
				xmlSetting.AppendLine("<play>Play rotation</play>");
				xmlSetting.AppendLine("<pause>Stop rotation</pause>");
				xmlSetting.AppendLine("<rotate_slider>Rotate rotate_number</rotate_slider>");
				xmlSetting.AppendLine("<rotate_left>Rotate left</rotate_left>");
				xmlSetting.AppendLine("<rotate_right>Rotate right</rotate_right>");
				xmlSetting.AppendLine("<reset>Reset</reset>");
				xmlSetting.AppendLine("<zoom_slider>Zoom zoom_number%</zoom_slider>");
				xmlSetting.AppendLine("<zoom_in>Zoom In</zoom_in>");
				xmlSetting.AppendLine("<zoom_out>Zoom Out</zoom_out>");
				xmlSetting.AppendLine("<hyperlink>Hyperlink</hyperlink>");
				xmlSetting.AppendLine("</tooltips_texts>");
				xmlSetting.AppendLine("<tooltips>");
				xmlSetting.AppendLine("<text_font>AllerRegular</text_font>");
				xmlSetting.AppendLine("<text_size>12</text_size>");
				xmlSetting.AppendLine("<text_color>#ffffff</text_color>");
				xmlSetting.AppendLine("<left_right_padding>10</left_right_padding>");
				xmlSetting.AppendLine("<top_bottom_padding>5</top_bottom_padding>");
				xmlSetting.AppendLine("<background_color>#666666</background_color>");
				xmlSetting.AppendLine("<background_alpha>1</background_alpha>");
				xmlSetting.AppendLine("<round_corners>5</round_corners>");
				xmlSetting.AppendLine("<fadeTime>1000</fadeTime>");
				xmlSetting.AppendLine("</tooltips>");
				xmlSetting.AppendLine("<hotspotsImagesPath>js/ui_images/</hotspotsImagesPath>");
				xmlSetting.AppendLine("<hotspotsButtons>");
				xmlSetting.AppendLine("<button>");
				xmlSetting.AppendLine("<id>1</id>");
				xmlSetting.AppendLine("<out>hotspot_out.png</out>");
				xmlSetting.AppendLine("<over>hotspot_over.png</over>");
				xmlSetting.AppendLine("<width>40</width>");
				xmlSetting.AppendLine("<height>40</height>");
				xmlSetting.AppendLine("<tweenTime>100</tweenTime>");
				xmlSetting.AppendLine("</button>");
				xmlSetting.AppendLine("</hotspotsButtons>");
			}
			
			xmlSetting.AppendLine("<imagesPath>images/</imagesPath>");
			xmlSetting.AppendLine("<images>");

			// Numbering counts only selected images, so it stays 01, 02, ... with no gaps. It
			// follows the workers' frame order, so each image's hotspots land on its own frame.
			int imageCounter = 1;
			foreach (ImageHolder image in InFrameOrder(Images.Where(i => i.IsSelected).ToList()))
			{
				xmlSetting.AppendLine(("<image src=\"" + imageCounter.ToString("D2") + ".jpg\" >"));
				if (HotspotsConfigured)
				{
					foreach (HotspotInfo hotspot in image.hsFrameInfo.Hotspots)
					{
						if (hotspot.Enabled)
						{
							xmlSetting.AppendLine("<hotspot>");
							xmlSetting.AppendLine("<button_id>1</button_id>");
							xmlSetting.AppendLine("<x>" + hotspot.X.ToString() + "</x>");
							xmlSetting.AppendLine("<y>" + hotspot.Y.ToString() + "</y>");
							// Escaping replaces XML special characters, so tooltip text cannot
							// break the document.
							xmlSetting.AppendLine("<tooltip>" + System.Security.SecurityElement.Escape(hotspot.HotspotText) + "</tooltip>");
							xmlSetting.AppendLine("</hotspot>");
						}
					}
				}
				xmlSetting.AppendLine("</image>");
				imageCounter++;
			}
			xmlSetting.AppendLine("</images>");
			xmlSetting.AppendLine("</ProductViewer>");

			string normalDirPath;
			if (tempMode) normalDirPath = TempOutputDirectory; else normalDirPath = OutputDirectory;

			// An existing settings.xml is replaced.
			StreamWriter settingWriter = new StreamWriter(normalDirPath + "\\settings.xml");
			settingWriter.Write(xmlSetting.ToString());
			settingWriter.Close();
			settingWriter.Dispose();
		}

		/// <summary>
		/// Copies the viewer scripts and assets into a js subfolder of the chosen folder. In
		/// tempMode Internal.css is copied as well, since only the temp page links it. Source paths
		/// are relative to the current working directory.
		/// </summary>
		internal void CopyDHTML(bool tempMode)
		{
			string whDir;
			if (tempMode) whDir = TempOutputDirectory; else whDir = OutputDirectory;
			if (tempMode) File.Copy(new FileInfo("OutputFiles/Internal/Internal.css").FullName, whDir + "\\Internal.css", true);
			CopyAllInFolder(new DirectoryInfo("OutputFiles\\360Viewer"), whDir + "\\js\\");
		}

		/// <summary>
		/// Copies a folder tree recursively, overwriting files with the same name. destinationPath
		/// must end with a backslash, since names are appended directly.
		/// </summary>
		internal void CopyAllInFolder(DirectoryInfo folder, string destinationPath)
		{
			DirectoryInfo di = new DirectoryInfo(destinationPath);
			if (!di.Exists) { di.Create(); }
			CopyFilesInFolder(folder, destinationPath);
			foreach (DirectoryInfo df in folder.GetDirectories())
			{
				CopyAllInFolder(df, destinationPath + df.Name + "\\");
			}
		}

		internal void CopyFilesInFolder(DirectoryInfo folder, string destinationPath)
		{
			foreach (FileInfo fi in folder.GetFiles())
			{
				File.Copy(fi.FullName, destinationPath + fi.Name, true);
			}
		}

		/// <summary>
		/// Writes Project.gif from a folder of images. In tempMode that folder is the temp source
		/// folder with the imported copies. Otherwise it is the images subfolder of the temp
		/// output, so a final GIF needs frames from an earlier preview run.
		/// </summary>
		internal void EmitGif(bool tempMode)
		{
			string normalSrcPath = null;
			string normalDirPath = null;

			if (tempMode)
			{
				normalSrcPath = TempSourceDirectory;
				normalDirPath = TempOutputDirectory;
			}
			else
			{
				normalSrcPath = TempOutputDirectory + "\\images";
				normalDirPath = OutputDirectory;
			}

			using FileStream fs = new FileStream(normalDirPath + "\\Project.gif", FileMode.Create);

			AnimatedGifEncoder e = new AnimatedGifEncoder();
			e.Start(fs);

			// Exact matches of RotateSpeed pick a delay, and faster speeds give shorter delays.
			// Any other value falls back to 60, the same as 2.0.
			if (RotateSpeed == 1.8) 
				e.SetDelay(100);
			else if (RotateSpeed == 1.9)
				e.SetDelay(80);
			else if (RotateSpeed == 2.0) 
				e.SetDelay(60);
			else if (RotateSpeed == 2.1)
				e.SetDelay(40);
			else if (RotateSpeed == 2.2)
				e.SetDelay(20);
			else
				e.SetDelay(60);

			e.SetRepeat(0);

			DirectoryInfo di = new DirectoryInfo(normalSrcPath);

			// File names without an extension sort as integers, for example 01.jpg becomes 1. A
			// non-numeric name, such as an imported source's, sorts as 0 and keeps its folder order.
			FileInfo[] oriInfo = di.GetFiles().OrderBy(i => Int32.TryParse(i.Name.TrimEnd(i.Extension.ToCharArray()), out int number) ? number : 0).ToArray();
			// Reverse flips the play order; with three frames it becomes 3, 2, 1.
			if (Reverse) oriInfo = oriInfo.Reverse().ToArray();

			foreach (var item in oriInfo)
			{
				using (var frame = System.Drawing.Image.FromFile(item.FullName)) e.AddFrame(frame);
			}

			// Without NormalRepeat the frames are appended again in the opposite order, giving 1,
			// 2, 3, 3, 2, 1, so the end frames appear twice in a row.
			if (!NormalRepeat)
			{
				oriInfo = oriInfo.Reverse().ToArray();
				foreach (var item in oriInfo)
				{
					using (var frame = System.Drawing.Image.FromFile(item.FullName)) e.AddFrame(frame);
				}
			}

			// Finish completes the GIF before the stream is closed; the using declaration then
			// disposes the stream.
			e.Finish();

			fs.Close();
		}

		/// <summary>
		/// Turns hotspots off and resets every hotspot on every image, selected or not, to an unset
		/// state at the origin. The configured size becomes 0.
		/// </summary>
		internal void ClearHotspots()
		{
			HotspotsConfigured = false;
			HotspotsConfiguredSize = 0;

			foreach (ImageHolder img in Images)
			{
				// Clear old hotspot data
				for (int j = 0; j < img.hsFrameInfo.Hotspots.Count; j++)
				{
					HotspotInfo hotspot = img.hsFrameInfo.Hotspots[j];
					hotspot.Enabled = false;
					hotspot.HasBeenSet = false;
					hotspot.HotspotText = null;
					hotspot.Location = new Point(0, 0);
				}
			}
		}

		/// <summary>
		/// Scales enabled hotspot positions when OutputSize has changed since they were placed.
		/// Each image's temp copy is loaded and disposed during the loop. The divisor is
		/// HotspotsConfiguredSize, which this method leaves unchanged.
		/// </summary>
		internal void RepositionHotspots()
		{
			if (HotspotsConfigured && HotspotsConfiguredSize != OutputSize)
			{
				foreach (ImageHolder img in Images)
				{
					int tmpOutputSize = OutputSize;
					using Bitmap oriImg = (Bitmap)System.Drawing.Image.FromFile(TempSourceDirectory + "\\" + img.Name);

					int TargetWidth;
					int TargetHeight;

					if (LandscapeImage)
					{
						TargetWidth = tmpOutputSize;
						TargetHeight = tmpOutputSize * oriImg.Height / oriImg.Width;
					}
					else
					{
						TargetHeight = tmpOutputSize;
						TargetWidth = tmpOutputSize * oriImg.Width / oriImg.Height;
					}

					// The same raise-only rule as in CreateImage, so the ratio below uses at least
					// the crop size.
					if (FinalWidth < (cropRight - cropLeft)) FinalWidth = cropRight - cropLeft;
					if (FinalHeight < (cropBottom - cropTop)) FinalHeight = cropBottom - cropTop;

					// Scale hotspot locations
					double ratio;
					// Example: hotspots placed at size 600 with FinalWidth now 900 give a ratio of
					// 1.5, so X 100 becomes 150. Results are truncated toward zero.
					if (LandscapeImage) ratio = (double)FinalWidth / HotspotsConfiguredSize;
					else ratio = (double)FinalHeight / HotspotsConfiguredSize;

					for (int j = 0; j < img.hsFrameInfo.Hotspots.Count; j++)
					{
						HotspotInfo hotspot = img.hsFrameInfo.Hotspots[j];
						if (hotspot.Enabled)
						{
							hotspot.X = (int)(hotspot.X * ratio);
							hotspot.Y = (int)(hotspot.Y * ratio);
						}
					}
				}
			}
		}
	}
}
