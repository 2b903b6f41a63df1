/*
 * Moves images and text between the application and the Windows clipboard through raw user32,
 * kernel32 and shell32 calls. Reading tries a registered PNG format first, then CF_DIBV5 and
 * CF_DIB, and finally a clipboard file list whose first loadable image wins. The DIB formats are
 * decoded by hand for plain 24- and 32-bit layouts and by SkiaSharp otherwise. Writing builds both
 * a PNG and a bottom-up BITMAPV5 DIB in movable global memory, then hands them over in one open,
 * empty, set and close sequence. Every open goes through a short retry loop, and writes use a
 * hidden message-only window as owner.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SkiaSharp;
using BrideZo.Core;

namespace BrideZo.App.Platform
{
    // 운영체제 클립보드와의 이미지 입출력.
    public static class ClipboardImage
    {
        private const uint CF_UNICODETEXT = 13;
        private const uint CF_DIB = 8;
        private const uint CF_HDROP = 15;
        private const uint CF_DIBV5 = 17;
        private const uint GMEM_MOVEABLE = 2;
        /// <summary>
        /// With 10 attempts 30 ms apart, a clipboard held by another process blocks the calling
        /// thread for roughly 300 ms before the open is given up.
        /// </summary>
        private const int OpenAttempts = 10;
        private const int OpenRetryDelayMs = 30;
        /// <summary>
        /// Size of BITMAPV5HEADER. In written DIBs it is also the pixel offset, because no palette
        /// or mask block follows the header.
        /// </summary>
        private const int Dibv5HeaderSize = 124;
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);
        /// <summary>
        /// Created lazily by GetOwnerWindow and kept for the life of the process; ownerLock guards
        /// its first creation.
        /// </summary>
        private static nint ownerWindow;
        private static readonly object ownerLock = new();

        [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(IntPtr hWndNewOwner);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseClipboard();
        [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
        [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr GetClipboardData(uint format);
        [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetClipboardData(uint format, IntPtr memory);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint RegisterClipboardFormat(string name);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr CreateWindowExW(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GlobalFree(IntPtr memory);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GlobalLock(IntPtr memory);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalUnlock(IntPtr memory);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern UIntPtr GlobalSize(IntPtr memory);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern uint DragQueryFileW(IntPtr drop, uint index, StringBuilder? buffer, uint capacity);

        // 클립보드 우선순위는 PNG → DIBV5 → DIB → 파일 목록.
        public static LoadedImage? Read()
        {
            // RegisterClipboardFormat returns the same id for the same name in every process,
            // which is how PNG data placed by other applications is found.
            var pngFormat = RegisterClipboardFormat("PNG");
            if (IsClipboardFormatAvailable(pngFormat))
            {
                // Each failed step falls through to the next format instead of returning, so an
                // unreadable PNG still lets a DIB be tried.
                var png = ReadFormat(pngFormat);
                if (png != null)
                {
                    var decoded = ImageLoading.Load(png, "clipboard");
                    if (decoded != null) return decoded;
                }
            }
            foreach (var format in new[] { CF_DIBV5, CF_DIB })
            {
                if (!IsClipboardFormatAvailable(format)) continue;
                var dib = ReadFormat(format);
                if (dib == null) continue;
                var bitmap = DecodeDib(dib);
                // The DIB path reports the image at scale 1.
                if (bitmap != null) return new LoadedImage(bitmap, 1, "clipboard");
            }
            if (IsClipboardFormatAvailable(CF_HDROP))
            {
                // Paths are tried in clipboard order and the first one that loads wins; files that
                // fail to load are skipped.
                foreach (var path in ReadFilePaths())
                {
                    var loaded = ImageLoading.Load(path);
                    if (loaded != null) return loaded;
                }
            }
            return null;
        }

        private static byte[]? ReadFormat(uint format)
        {
            // Reads pass no owner window. Each read opens and closes the clipboard on its own, so
            // the clipboard may change between format checks and reads, and a vanished format just
            // yields null.
            if (!OpenWithRetry(IntPtr.Zero)) return null;
            try
            {
                var memory = GetClipboardData(format);
                if (memory == IntPtr.Zero) return null;
                var byteSize = (long)GlobalSize(memory);
                // A zero size, or one too large for a single array, yields null. Otherwise the
                // whole block is copied, which may include padding beyond the stored data.
                if (byteSize <= 0 || byteSize > int.MaxValue) return null;
                var locked = GlobalLock(memory);
                if (locked == IntPtr.Zero) return null;
                try
                {
                    var bytes = new byte[byteSize];
                    // The copy is made while the handle is locked and before CloseClipboard, since
                    // the handle stays owned by the clipboard.
                    Marshal.Copy(locked, bytes, 0, (int)byteSize);
                    return bytes;
                }
                finally
                {
                    GlobalUnlock(memory);
                }
            }
            finally
            {
                CloseClipboard();
            }
        }

        private static List<string> ReadFilePaths()
        {
            var paths = new List<string>();
            if (!OpenWithRetry(IntPtr.Zero)) return paths;
            try
            {
                var drop = GetClipboardData(CF_HDROP);
                if (drop == IntPtr.Zero) return paths;
                // Passing index 0xFFFFFFFF asks DragQueryFileW for the number of files rather than
                // a name.
                var count = DragQueryFileW(drop, 0xFFFFFFFF, null, 0);
                for (uint index = 0; index < count; index++)
                {
                    // With a null buffer the call returns the name length in characters, not
                    // counting the terminator; hence the +1 for both buffer and capacity.
                    var length = DragQueryFileW(drop, index, null, 0);
                    var builder = new StringBuilder((int)length + 1);
                    DragQueryFileW(drop, index, builder, length + 1);
                    paths.Add(builder.ToString());
                }
            }
            finally
            {
                CloseClipboard();
            }
            return paths;
        }

        // CF_DIB / CF_DIBV5은 BITMAPFILEHEADER 없는 DIB다. 비압축 24/32비트와 비트필드 32비트는 직접 변환하고,
        // 그 밖의 형식은 SkiaSharp 코덱에 넘긴다.
        private static unsafe SKBitmap? DecodeDib(byte[] dib)
        {
            // 40 bytes is the smallest accepted header (BITMAPINFOHEADER). Larger V4 and V5
            // headers keep its fields at the same offsets.
            if (dib.Length < 40) return null;
            var headerSize = BitConverter.ToInt32(dib, 0);
            if (headerSize < 40 || headerSize > dib.Length) return null;
            var width = BitConverter.ToInt32(dib, 4);
            var rawHeight = BitConverter.ToInt32(dib, 8);
            var bitCount = BitConverter.ToUInt16(dib, 14);
            var compression = BitConverter.ToUInt32(dib, 16);
            var colorsUsed = BitConverter.ToUInt32(dib, 32);
            // A negative height marks a top-down DIB whose first row is the top. A positive height
            // means rows run from bottom to top.
            var topDown = rawHeight < 0;
            var height = Math.Abs(rawHeight);
            // Empty or oversized images are rejected before any allocation. The product is taken
            // in long, so width times height cannot overflow.
            if (width <= 0 || height <= 0 || (long)width * height > 400_000_000) return null;

            // The default masks describe plain BGRX order and stay in effect for uncompressed
            // data. Alpha stays 0, meaning no alpha channel.
            var red = 0x00FF0000u;
            var green = 0x0000FF00u;
            var blue = 0x000000FFu;
            uint alpha = 0;
            var pixelOffset = headerSize;
            var masksAreFields = compression == 3 || compression == 6; // BI_BITFIELDS / BI_ALPHABITFIELDS
            if (masksAreFields)
            {
                // Headers of 52 bytes or more hold the masks at offset 40. After a 40-byte header
                // the masks follow it as 12 bytes, or 16 when BI_ALPHABITFIELDS adds alpha, and
                // the pixel offset moves past them.
                if (headerSize >= 52)
                {
                    red = BitConverter.ToUInt32(dib, 40);
                    green = BitConverter.ToUInt32(dib, 44);
                    blue = BitConverter.ToUInt32(dib, 48);
                    if (headerSize >= 56) alpha = BitConverter.ToUInt32(dib, 52);
                }
                else
                {
                    var maskBytes = compression == 6 ? 16 : 12;
                    if (dib.Length < pixelOffset + maskBytes) return null;
                    red = BitConverter.ToUInt32(dib, pixelOffset);
                    green = BitConverter.ToUInt32(dib, pixelOffset + 4);
                    blue = BitConverter.ToUInt32(dib, pixelOffset + 8);
                    if (compression == 6) alpha = BitConverter.ToUInt32(dib, pixelOffset + 12);
                    pixelOffset += maskBytes;
                }
            }
            // The colour table sits between the masks and the pixels and is skipped, counting at
            // most 256 four-byte entries.
            pixelOffset += (int)Math.Min(colorsUsed, (uint)256) * 4;

            // Only uncompressed 24-bit data, and 32-bit data that is uncompressed or has masks, is
            // converted here. Palettes, other depths and compressed data go to DecodeWithSkia.
            var straightForward = bitCount == 32 && (compression == 0 || masksAreFields);
            var opaqueRgb = bitCount == 24 && compression == 0;
            if (!straightForward && !opaqueRgb) return DecodeWithSkia(dib, headerSize, masksAreFields && headerSize < 52, bitCount, colorsUsed);

            // Rows are padded to a multiple of 4 bytes: a 24-bit row 3 pixels wide holds 9 bytes
            // of colour but takes (72 + 31) / 32 * 4 = 12.
            var rowBytes = ((long)width * bitCount + 31) / 32 * 4;
            // Checked in long, so a truncated block returns null instead of reading past the
            // array.
            if (pixelOffset + rowBytes * height > dib.Length) return null;
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            var bitmap = new SKBitmap(info);
            var target = (byte*)bitmap.GetPixels();
            var targetRowBytes = bitmap.RowBytes;
            // Alpha is used only for 32-bit data with a nonzero alpha mask. Every other pixel
            // keeps a = 255.
            var hasAlphaMask = bitCount == 32 && alpha != 0;
            // With the standard byte-aligned colour masks, channels are read straight from the
            // bytes. Any other mask layout goes through Channel.
            var sourceAlpha = bitCount == 32 && red == 0x00FF0000 && green == 0x0000FF00 && blue == 0x000000FF && (alpha == 0 || alpha == 0xFF000000);
            // Set once any pixel has nonzero alpha. The second pass uses it to tell a real alpha
            // channel from an unused one left at zero.
            var hasVisibleAlpha = false;

            fixed (byte* sourceBase = dib)
            {
                for (var y = 0; y < height; y++)
                {
                    var sourceRow = sourceBase + pixelOffset + (long)y * rowBytes;
                    // Bottom-up sources are flipped so that target row 0 is always the top; with
                    // height 4, source row 0 lands in target row 3.
                    var targetY = topDown ? y : height - 1 - y;
                    var targetRow = target + (long)targetY * targetRowBytes;
                    for (var x = 0; x < width; x++)
                    {
                        byte r, g, b;
                        byte a = 255;
                        if (bitCount == 24)
                        {
                            b = sourceRow[x * 3];
                            g = sourceRow[x * 3 + 1];
                            r = sourceRow[x * 3 + 2];
                        }
                        else
                        {
                            var pixel = *(uint*)(sourceRow + x * 4);
                            if (sourceAlpha)
                            {
                                b = (byte)pixel;
                                g = (byte)(pixel >> 8);
                                r = (byte)(pixel >> 16);
                                if (hasAlphaMask) a = (byte)(pixel >> 24);
                            }
                            else
                            {
                                r = Channel(pixel, red, 0);
                                g = Channel(pixel, green, 0);
                                b = Channel(pixel, blue, 0);
                                if (hasAlphaMask) a = Channel(pixel, alpha, 255);
                            }
                        }
                        // The values stored here are straight. Without an alpha mask every a is
                        // 255, so they are already valid premultiplied values.
                        if (a != 0) hasVisibleAlpha = true;
                        targetRow[x * 4] = b;
                        targetRow[x * 4 + 1] = g;
                        targetRow[x * 4 + 2] = r;
                        targetRow[x * 4 + 3] = a;
                    }
                }
            }

            if (hasAlphaMask)
            {
                for (var y = 0; y < height; y++)
                {
                    var row = target + (long)y * targetRowBytes;
                    for (var x = 0; x < width; x++)
                    {
                        var pixel = row + x * 4;
                        // X8R8G8B8에서 유효한 알파는 기대하지 않으며, 전부 0이면 불투명으로 본다.
                        if (!hasVisibleAlpha)
                        {
                            pixel[3] = 255;
                            continue;
                        }
                        var a = pixel[3];
                        // Opaque pixels need no change. For example, a channel of 200 with alpha
                        // 128 becomes (200 * 128 + 127) / 255 = 100.
                        if (a != 255)
                        {
                            // 비트맵은 premul이므로 straight 값에 α/255를 곱한다.
                            pixel[0] = (byte)((pixel[0] * a + 127) / 255);
                            pixel[1] = (byte)((pixel[1] * a + 127) / 255);
                            pixel[2] = (byte)((pixel[2] * a + 127) / 255);
                        }
                    }
                }
            }
            return bitmap;
        }

        private static byte Channel(uint pixel, uint mask, byte missing)
        {
            // A channel with a zero mask is absent and gets the given default: 0 for colours, 255
            // for alpha.
            if (mask == 0) return missing;
            var shift = BitOperations.TrailingZeroCount(mask);
            var max = (1u << BitOperations.PopCount(mask)) - 1u;
            if (max == 0) return missing;
            // Scales the field from its own bit width to 0–255 with rounding. A 5-bit mask such as
            // 0x7C00 has shift 10 and max 31, so field value 16 gives (16 * 255 + 15) / 31 = 132.
            // An 8-bit mask returns the byte unchanged.
            return (byte)(((((pixel & mask) >> shift) * 255u) + max / 2u) / max);
        }

        // 그 밖의 DIB는 BITMAPFILEHEADER를 붙여 비트맵 파일로 감싼 뒤 SkiaSharp 코덱에 넘긴다.
        private static SKBitmap? DecodeWithSkia(byte[] dib, int headerSize, bool masksAfterHeader, int bitCount, uint colorsUsed)
        {
            // A zero colour count means a full table for depths up to 8 bits. An 8-bit DIB with a
            // 40-byte header gets 256 entries and a data offset of 14 + 40 + 1024 = 1078.
            var paletteEntries = colorsUsed != 0 ? (int)colorsUsed : bitCount > 0 && bitCount <= 8 ? 1 << bitCount : 0;
            var dataOffset = 14 + headerSize + (masksAfterHeader ? 12 : 0) + (int)Math.Min((uint)paletteEntries, 256) * 4;
            // The 14-byte file header holds the signature, the total size at offset 2 and the
            // pixel data offset at offset 10; its reserved bytes stay zero.
            var file = new byte[14 + dib.Length];
            file[0] = (byte)'B';
            file[1] = (byte)'M';
            BitConverter.GetBytes(file.Length).CopyTo(file, 2);
            BitConverter.GetBytes(dataOffset).CopyTo(file, 10);
            Buffer.BlockCopy(dib, 0, file, 14, dib.Length);
            using var decoded = SKBitmap.Decode(file);
            if (decoded == null) return null;
            // The codec's result is redrawn into premultiplied BGRA, so both decode paths return
            // the same pixel layout. The intermediate bitmap is disposed.
            var normalized = new SKBitmap(new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(normalized);
            canvas.DrawBitmap(decoded, 0, 0);
            return normalized;
        }

        public static bool Write(SKBitmap image, double pixelScale)
        {
            // Both payloads are built before the clipboard is opened, which keeps the time it is
            // held open short.
            var png = Exporter.Encode(image, ExportFormat.Png, pixelScale);
            if (png == null) return false;
            var pngMemory = AllocateCopy(png);
            var dibMemory = BuildDibV5(image, pixelScale);
            try
            {
                // If either allocation failed nothing is written, and the finally block frees
                // whichever one succeeded.
                if (pngMemory == IntPtr.Zero || dibMemory == IntPtr.Zero) return false;
                // Writes open the clipboard with the owner window, because EmptyClipboard makes
                // the window that opened the clipboard its owner.
                if (!OpenWithRetry(GetOwnerWindow())) return false;
                try
                {
                    // EmptyClipboard removes every existing format, so the PNG and DIBV5 set next
                    // replace the previous contents.
                    if (!EmptyClipboard()) return false;
                    var ok = false;
                    // On success the clipboard owns the memory, so the local handle is zeroed to
                    // keep the finally block from freeing it. Write returns true when at least one
                    // of the two formats was stored.
                    if (SetClipboardData(RegisterClipboardFormat("PNG"), pngMemory) != IntPtr.Zero)
                    {
                        pngMemory = IntPtr.Zero;
                        ok = true;
                    }
                    if (SetClipboardData(CF_DIBV5, dibMemory) != IntPtr.Zero)
                    {
                        dibMemory = IntPtr.Zero;
                        ok = true;
                    }
                    return ok;
                }
                finally
                {
                    CloseClipboard();
                }
            }
            finally
            {
                // 핸들을 넘긴 뒤에는 소유권이 클립보드로 넘어간다. 넘기지 못한 경우만 여기서 해제한다.
                if (pngMemory != IntPtr.Zero) GlobalFree(pngMemory);
                if (dibMemory != IntPtr.Zero) GlobalFree(dibMemory);
            }
        }

        // 텍스트를 CF_UNICODETEXT로 내보낸다. EmptyClipboard로 기존 형식을 지운다.
        public static bool WriteText(string text)
        {
            // The terminating null is appended because CF_UNICODETEXT is read as a null-terminated
            // UTF-16 string.
            var memory = AllocateCopy(Encoding.Unicode.GetBytes(text + "\0"));
            if (memory == IntPtr.Zero) return false;
            try
            {
                if (!OpenWithRetry(GetOwnerWindow())) return false;
                try
                {
                    if (!EmptyClipboard()) return false;
                    if (SetClipboardData(CF_UNICODETEXT, memory) == IntPtr.Zero) return false;
                    // Zeroed after a successful hand-over, so the finally block frees the memory
                    // only when the clipboard did not take it.
                    memory = IntPtr.Zero;
                    return true;
                }
                finally
                {
                    CloseClipboard();
                }
            }
            finally
            {
                if (memory != IntPtr.Zero) GlobalFree(memory);
            }
        }

        private static IntPtr AllocateCopy(byte[] data)
        {
            // Clipboard data must live in movable global memory. The caller owns the returned
            // handle until SetClipboardData accepts it, and zero means failure.
            var memory = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)data.Length);
            if (memory == IntPtr.Zero) return IntPtr.Zero;
            var locked = GlobalLock(memory);
            if (locked == IntPtr.Zero)
            {
                GlobalFree(memory);
                return IntPtr.Zero;
            }
            Marshal.Copy(data, 0, locked, data.Length);
            GlobalUnlock(memory);
            return memory;
        }

        // BITMAPV5HEADER(124바이트)와 아래에서 위로 쌓은 32비트 BGRA 픽셀. 해상도는 96 DPI × pixelScale로 기록한다.
        private static unsafe IntPtr BuildDibV5(SKBitmap image, double pixelScale)
        {
            int width = image.Width, height = image.Height;
            if (width <= 0 || height <= 0) return IntPtr.Zero;
            var total = (long)Dibv5HeaderSize + (long)width * height * 4;
            if (total > int.MaxValue) return IntPtr.Zero;
            var memory = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)total);
            if (memory == IntPtr.Zero) return IntPtr.Zero;
            var locked = GlobalLock(memory);
            if (locked == IntPtr.Zero)
            {
                GlobalFree(memory);
                return IntPtr.Zero;
            }
            var header = new Span<byte>((void*)locked, Dibv5HeaderSize);
            // Header fields not written below, such as the colour endpoints, gamma and profile
            // fields, stay zero.
            header.Clear();
            // Pixels per metre for 96 DPI times the scale: at scale 1, 96 / 0.0254 rounds to 3780,
            // and scale 2 gives 7559. Non-positive scales count as 1.
            var pixelsPerMeter = (int)Math.Round(96.0 * (pixelScale > 0 ? pixelScale : 1) / 0.0254);
            WriteInt(header, 0, Dibv5HeaderSize);
            WriteInt(header, 4, width);
            // A positive height marks the DIB as bottom-up, which is why rows are written in
            // reverse below.
            WriteInt(header, 8, height);
            header[12] = 1;
            header[14] = 32;
            WriteInt(header, 16, 3); // BI_BITFIELDS
            WriteInt(header, 20, width * height * 4);
            WriteInt(header, 24, pixelsPerMeter);
            WriteInt(header, 28, pixelsPerMeter);
            WriteInt(header, 40, 0x00FF0000);
            WriteInt(header, 44, 0x0000FF00);
            WriteInt(header, 48, 0x000000FF);
            // Read as little-endian words, these masks match the BGRA byte order of the rows
            // copied below, with the top byte as alpha.
            WriteInt(header, 52, unchecked((int)0xFF000000));
            WriteInt(header, 56, 0x73524742); // LCS_sRGB
            WriteInt(header, 108, 4); // LCS_GM_IMAGES
            // Rows are read one at a time in unpremultiplied form, so the DIB holds straight
            // alpha. Source row y goes to DIB row height - 1 - y, so the top row of a 4-row image
            // is stored last.
            var info = new SKImageInfo(width, 1, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            var rowBytes = width * 4;
            using var pixmap = image.PeekPixels();
            for (var y = 0; y < height; y++)
            {
                var destination = (IntPtr)((byte*)locked + Dibv5HeaderSize + (long)(height - 1 - y) * rowBytes);
                // If the pixels cannot be accessed or converted, the block is freed and zero is
                // returned, so Write stores nothing.
                if (pixmap == null || !pixmap.ReadPixels(info, destination, rowBytes, 0, y))
                {
                    GlobalUnlock(memory);
                    GlobalFree(memory);
                    return IntPtr.Zero;
                }
            }
            GlobalUnlock(memory);
            return memory;
        }

        private static void WriteInt(Span<byte> buffer, int offset, int value)
        {
            BitConverter.TryWriteBytes(buffer.Slice(offset, 4), value);
        }
        private static bool OpenWithRetry(IntPtr owner)
        {
            for (var attempt = 0; attempt < OpenAttempts; attempt++)
            {
                if (OpenClipboard(owner)) return true;
                Thread.Sleep(OpenRetryDelayMs);
            }
            return false;
        }

        // 클립보드 주인으로만 쓰는 메시지 전용 창. 처음 필요할 때 한 번 만든다.
        private static IntPtr GetOwnerWindow()
        {
            lock (ownerLock)
            {
                // With HWND_MESSAGE as parent the STATIC window is message-only and never shown.
                // If creation fails the field stays zero, and the next call tries again.
                if (ownerWindow == IntPtr.Zero) ownerWindow = CreateWindowExW(0, "STATIC", "brideZo.Clipboard", 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                return ownerWindow;
            }
        }
    }
}
