/*
 * Turns bundled PNG artwork into tinted icons. The artwork's transparency becomes an opacity mask
 * over a rectangle filled with the caller's brush, so one image serves any colour. Load builds the
 * drawing, LoadBitmap chooses among the plain, "@2x" and "@3x" variants by comparing the pixels
 * needed with the plain image's width, and Get decodes one variant from its pack URI. Every decode
 * result, failures included, is kept in one process-wide dictionary guarded by a lock, so each
 * name and suffix is read from the assets at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrideZo.App.Design
{
    /// <summary>
    /// Loads an icon from the bundled source raster.
    ///
    /// The image is used as an OPACITY MASK over a tint-coloured fill: transparent
    /// where the artwork is clear, opaque where it is drawn. The result is a Drawing
    /// coloured with whatever brush the caller passes in.
    /// </summary>
    public static class DesignIcons
    {
        /// <summary>
        /// Joined with the icon name, an optional scale suffix and ".png" to form an absolute pack
        /// URI.
        /// </summary>
        private const string PackPrefix = "pack://application:,,,/Assets/Design/zcicon-";
        /// <summary>
        /// Keyed by name plus suffix. A null entry records a variant that could not be loaded, so
        /// it is not tried again.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> Cache = new();

        /// <summary>A drawing drawn with the source art as a recolourable mask.</summary>
        /// <param name="name">The design icon name, eg "aperture".</param>
        /// <param name="size">The logical size in device-independent pixels.</param>
        /// <param name="tint">The fill; any opaque surface is coloured with this.</param>
        /// <param name="pixelsPerDip">
        /// The display scale. A positive value picks the source whose resolution suits
        /// the display. Zero picks the largest available source.
        /// </param>
        public static ImageSource Load(string name, double size, Brush tint, double pixelsPerDip = 0)
        {
            var rect = new Rect(0, 0, size, size);
            var group = new DrawingGroup();
            // With no display scale, prefers the "@3x" variant and falls back to the plain one.
            var mask = pixelsPerDip > 0 ? LoadBitmap(name, size, pixelsPerDip)
                                        : Get(name, "@3x") ?? Get(name, "");

            if (mask is null)
            {
                // A transparent fill reserves the space without drawing an opaque square.
                group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(rect)));
            }
            else
            {
                // Fill stretches the mask over the whole rectangle, whatever the bitmap's pixel
                // size.
                var brush = new ImageBrush(mask) { Stretch = Stretch.Fill };
                brush.Freeze();
                group.OpacityMask = brush;
                group.Children.Add(new GeometryDrawing(tint, null, new RectangleGeometry(rect)));
            }

            RenderOptions.SetBitmapScalingMode(group, BitmapScalingMode.HighQuality);
            var image = new DrawingImage(group);
            // The image is frozen only when every part of the group can be, so a tint brush that
            // cannot be frozen leaves it unfrozen.
            if (group.CanFreeze) image.Freeze();
            return image;
        }

        /// <summary>
        /// Decodes the source raster as a recolourable mask, provided one is available.
        /// Picks the source whose resolution suits the display scale.
        /// </summary>
        /// <remarks>
        /// Shared by <see cref="Load"/> and callers that need the mask as its own element.
        /// </remarks>
        internal static BitmapSource? LoadBitmap(string name, double size, double pixelsPerDip)
        {
            var baseImage = Get(name, "");
            if (baseImage is null) return null;
            // The source's scale is measured from its own width rather than assumed.
            var sourceScale = pixelsPerDip * size / Math.Max(1, baseImage.PixelWidth);
            var suffix = sourceScale <= 1 ? "" : sourceScale <= 2 ? "@2x" : "@3x";
            // A missing scaled variant falls back to the plain image.
            return suffix.Length == 0 ? baseImage : Get(name, suffix) ?? baseImage;
        }

        private static BitmapSource? Get(string name, string suffix)
        {
            var key = name + suffix;
            // The lock makes lookup, decode and insert one step, so concurrent callers never
            // decode the same key twice.
            lock (Cache)
            {
                if (Cache.TryGetValue(key, out var hit)) return hit;

                BitmapSource? image = null;
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(PackPrefix + name + suffix + ".png", UriKind.Absolute);
                    // OnLoad decodes during EndInit, so a missing or unreadable file throws inside
                    // this try rather than later.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    // Freezing lets the cached bitmap be shared across threads.
                    bitmap.Freeze();
                    image = bitmap;
                }
                catch (Exception ex) when (ex is IOException or UriFormatException or
                                               NotSupportedException or System.Net.WebException)
                {
                    // A missing icon leaves an empty space rather than crashing.
                }
                // Stored even when null, so the failure is remembered.
                Cache[key] = image!;
                return image;
            }
        }
    }
}
