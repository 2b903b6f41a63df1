// Stand-in for the outside AnimatedGifEncoder class, which no package serves. It keeps the calls
// BrideZoControl.EmitGif makes and hands the encoding on to the Sdcb.SimdCodecs.Gif package.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Sdcb.SimdCodecs.Gif;

namespace BrideZo
{
    public class AnimatedGifEncoder
    {
        private readonly List<GifAnimationFrame> frames = new List<GifAnimationFrame>();
        private Stream output;
        private int delay;
        private int repeat;
        private int width, height;

        public void Start(Stream stream)
        {
            output = stream;
        }

        /// <summary>The delay of the frames added after this call, in milliseconds.</summary>
        public void SetDelay(int milliseconds)
        {
            delay = milliseconds;
        }

        /// <summary>The GIF loop count: 0 loops forever.</summary>
        public void SetRepeat(int count)
        {
            repeat = count;
        }

        /// <summary>Adds a frame; every frame takes the size of the first one.</summary>
        public void AddFrame(Image image)
        {
            if (frames.Count == 0)
            {
                width = image.Width;
                height = image.Height;
            }
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bitmap)) g.DrawImage(image, 0, 0, width, height);
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] rgba = new byte[width * height * 4];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, rgba, y * width * 4, width * 4);
                }
                bitmap.UnlockBits(data);
                for (int i = 0; i < rgba.Length; i += 4)
                {
                    (rgba[i], rgba[i + 2]) = (rgba[i + 2], rgba[i]); // BGRA to RGBA
                }
                frames.Add(new GifAnimationFrame(rgba, TimeSpan.FromMilliseconds(delay)));
            }
        }

        public void Finish()
        {
            if (frames.Count == 0) return;
            GifEncodeOptions options = new GifEncodeOptions { LoopCount = repeat };
            byte[] gif = GifEncoder.EncodeAnimation(frames, width, height, 4, options);
            output.Write(gif, 0, gif.Length);
            output.Flush();
        }
    }
}
