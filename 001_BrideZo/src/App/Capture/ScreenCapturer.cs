/*
 * Captures every connected display into its own opaque BGRA SkiaSharp bitmap through GDI, and
 * later cuts a physical-pixel rectangle out of those shots. CaptureDisplaysAsync first marks this
 * process's top-level windows as excluded from capture and waits a compositor pass only if one of
 * them is visible. It then enumerates monitors with GetMonitors and blits each monitor's rectangle
 * from the screen DC through CaptureRegion. The exclusion is undone in a finally block, so the
 * windows are restored whether capture succeeds or throws. CropPixels copies raw rows straight out
 * of the shots returned earlier, so those bitmaps must still be alive when it runs.
 */
using System.Runtime.InteropServices;
using BrideZo.Core;

namespace BrideZo.App.Capture;

/// <summary>Snapshot of one display for the capture.</summary>
/// <param name="Monitor">The display.</param>
/// <param name="Image">Captured pixels. Owned by the caller.</param>
/// <param name="Scale">Ratio of pixels to DIPs.</param>
/// <param name="PixelBounds">Position and size in physical pixels.</param>
/// <param name="DipSize">Size in DIPs.</param>
public sealed record DisplayShot(MonitorInfo Monitor, SkiaSharp.SKBitmap Image, double Scale, RectD PixelBounds, SizeD DipSize);

/// <summary>
/// Screen capture (GDI). Reads the desktop DC via BitBlt.
/// </summary>
public static class ScreenCapturer
{
    /// <summary>
    /// Time to let the compositor apply the capture exclusion of our own windows before calling BitBlt, so that
    /// a visible toolbar is not rendered into the captured image.
    /// </summary>
    private const int ExcludeSettleMilliseconds = 60;

    /// <summary>
    /// Captures all displays at once.
    /// Instead of hiding our windows, they are marked with the WDA_EXCLUDEFROMCAPTURE display affinity so they're
    /// excluded from the capture source, and restored right after the capture.
    /// </summary>
    public static async Task<IReadOnlyList<DisplayShot>> CaptureDisplaysAsync()
    {
        // Only handles whose affinity was actually changed come back, so the finally block resets
        // exactly those and leaves windows with an existing affinity untouched.
        var excluded = ExcludeOwnWindowsFromCapture(out bool anyVisible);
        try
        {
            // When none of the excluded windows is visible, the compositor has nothing of ours to
            // remove, so the flush and delay are skipped and capture starts at once.
            if (anyVisible)
            {
                // Wait one compositor pass for the WDA_EXCLUDEFROMCAPTURE state to reach the desktop image.
                _ = Native.DwmFlush();
                await Task.Delay(ExcludeSettleMilliseconds);
            }

            return CaptureDisplays();
        }
        finally
        {
            // Restore immediately after capture — the user continues editing with the toolbar in place.
            foreach (var hWnd in excluded)
            {
                // Return values are ignored, so one failed restore does not stop the loop from
                // restoring the remaining windows.
                _ = Native.SetWindowDisplayAffinity(hWnd, Native.WDA_NONE);
            }
        }
    }

    /// <summary>Query all connected displays.
    /// Monitors listed primary-first, then by X, then by Y.
    /// </summary>
    public static IReadOnlyList<MonitorInfo> GetMonitors()
    {
        // The enumeration callback runs synchronously inside EnumDisplayMonitors, so it can append
        // to this local list directly.
        List<MonitorInfo> monitors = [];
        // A zero DC and a zero clip rectangle enumerate every monitor of the virtual screen; the
        // callback returns true even for skipped monitors so enumeration continues.
        Native.EnumDisplayMonitors(0, 0, (IntPtr hMonitor, IntPtr _, ref Native.RECT _, IntPtr _) =>
        {
            // cbSize must be the size of the extended struct, so that GetMonitorInfo fills
            // szDevice as well.
            var info = new Native.MONITORINFOEX { cbSize = Marshal.SizeOf<Native.MONITORINFOEX>() };
            if (!Native.GetMonitorInfo(hMonitor, ref info))
            {
                // A monitor whose info cannot be read is skipped rather than ending the
                // enumeration.
                return true;
            }

            var pr = info.rcMonitor;
            // rcMonitor is in virtual-screen pixels and can be negative for a display left of or
            // above the primary, e.g. -1920,0 to 0,1080.
            RectD pixels = RectD.FromLTRB(pr.Left, pr.Top, pr.Right, pr.Bottom);
            // Degenerate rectangles are dropped so CaptureRegion never builds a DIB with zero
            // width or height.
            if (pixels.Width < 1 || pixels.Height < 1)
            {
                return true;
            }

            monitors.Add(new MonitorInfo(hMonitor, pixels, ScaleOf(hMonitor), (info.dwFlags & Native.MONITORINFOF_PRIMARY) != 0, info.szDevice ?? ""));
            return true;
        }, 0);
        // Descending order on a bool puts true first; e.g. a primary at 0,0 and displays at 1920,0
        // and -1920,0 come out as primary, then -1920, then 1920.
        return [.. monitors.OrderByDescending(m => m.IsPrimary).ThenBy(m => m.PixelBounds.X).ThenBy(m => m.PixelBounds.Y)];
    }

    /// <summary>Cursor position (physical pixels).</summary>
    public static PointD CursorPixelPosition()
    {
        // The point is in the same virtual-screen pixel space as each monitor's PixelBounds, so it
        // can be tested against them directly.
        _ = Native.GetCursorPos(out Native.POINT point);
        return new PointD(point.X, point.Y);
    }

    /// <summary>
    /// Clip the requested area (physical pixels) out of the captured shots. Combines overlapping displays into
    /// a single bitmap. Returns null if there's no overlap. The caller owns the returned bitmap.
    /// </summary>
    internal static unsafe SkiaSharp.SKBitmap? CropPixels(IReadOnlyList<DisplayShot> shots, RectD globalRect)
    {
        RectD rect = globalRect.Integral;
        // A null rectangle means there is nothing to crop, so no bitmap is allocated.
        if (rect.IsNull)
        {
            return null;
        }

        // Each entry pairs a shot with the part of the request that falls on it, still in
        // virtual-screen coordinates.
        List<(DisplayShot Shot, RectD Region)> parts = [];
        foreach (DisplayShot shot in shots)
        {
            RectD region = rect.Intersection(shot.PixelBounds);
            // Slivers under one pixel are skipped because the int casts below would turn them into
            // zero-size copies.
            if (!region.IsNull && region.Width >= 1 && region.Height >= 1)
            {
                parts.Add((shot, region));
            }
        }

        // The request lies wholly outside every display here, e.g. in the gap beside a shorter
        // monitor.
        if (parts.Count == 0)
        {
            return null;
        }

        // The output covers the union of the clipped regions, not the raw request: on a single
        // display at 0,0 of 1920x1080, a request from 1800,1000 to 2000,1200 yields a 120x80
        // bitmap.
        RectD bounds = parts.Select(p => p.Region).Aggregate((a, b) => a.Union(b));
        int width = (int)bounds.Width;
        int height = (int)bounds.Height;
        SkiaSharp.SKBitmap result;
        try
        {
            // Opaque Bgra8888 has the same layout as the shot images, which lets rows be copied
            // byte for byte at four bytes per pixel.
            result = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));
        }
        catch (Exception)
        {
            // If native allocation fails, we return null.
            return null;
        }

        // With several displays the union can include pixels no display owns, such as the corner
        // beside a shorter monitor, and those stay black; a single part fills every pixel, so the
        // clear is skipped.
        if (parts.Count > 1)
        {
            result.Erase(SkiaSharp.SKColors.Black);
        }

        byte* destination = (byte*)result.GetPixels();
        int destStride = result.RowBytes;

        foreach ((DisplayShot shot, RectD region) in parts)
        {
            // sx, sy locate the region inside the shot's bitmap and dx, dy inside the result; e.g.
            // a region at 1920,200 on a shot at 1920,0 with bounds starting at 1800,200 gives sx
            // 0, sy 200, dx 120, dy 0.
            int sx = (int)(region.X - shot.PixelBounds.X);
            int sy = (int)(region.Y - shot.PixelBounds.Y);
            int dx = (int)(region.X - bounds.X);
            int dy = (int)(region.Y - bounds.Y);
            int cw = (int)region.Width;
            int ch = (int)region.Height;

            byte* source = (byte*)shot.Image.GetPixels();
            int srcStride = shot.Image.RowBytes;
            for (int row = 0; row < ch; row++)
            {
                // The row offset is computed in long so row times stride cannot overflow int on
                // very large bitmaps.
                IntPtr from = (IntPtr)(source + ((sy + row) * (long)srcStride) + (sx * 4));
                byte* to = destination + ((dy + row) * (long)destStride) + (dx * 4);
                // Each row is cw times 4 bytes because both bitmaps are 32 bits per pixel; the
                // destination size is passed as the same count.
                Buffer.MemoryCopy(from.ToPointer(), to, (long)cw * 4, (long)cw * 4);
            }
        }

        return result;
    }

    /// <summary><see cref="GetMonitors"/> + capture of each display. If one capture fails, the bitmaps captured so far are disposed.</summary>
    private static IReadOnlyList<DisplayShot> CaptureDisplays()
    {
        // Monitors are enumerated again for each capture, so a display added or removed since the
        // last call is picked up.
        var monitorList = GetMonitors();
        if (monitorList.Count == 0)
        {
            // Throwing here passes through the caller's finally block, which still restores window
            // affinity.
            throw new InvalidOperationException("No display found.");
        }

        List<DisplayShot> result = [];
        try
        {
            foreach (MonitorInfo monitor in monitorList)
            {
                var image = CaptureRegion(monitor.PixelBounds);
                // DipSize divides pixels by the scale; e.g. a 3840x2160 display at 144 DPI, scale
                // 1.5, gives 2560x1440 DIPs.
                result.Add(new DisplayShot(monitor, image, monitor.Scale, monitor.PixelBounds, new SizeD(monitor.PixelBounds.Width / monitor.Scale, monitor.PixelBounds.Height / monitor.Scale)));
            }
        }
        catch
        {
            // No caller ever receives these partial shots, so their native pixel memory is
            // released here before rethrowing.
            foreach (var s in result)
            {
                s.Image.Dispose();
            }
            throw;
        }

        return result;
    }

    /// <summary>
    /// Copies the screen DC area <paramref name="pixels"/> (physical pixels) into a top-down 32bpp BGRA DIB and
    /// returns it as an opaque bitmap with the alpha forced to 0xFF.
    /// </summary>
    private static unsafe SkiaSharp.SKBitmap CaptureRegion(RectD pixels)
    {
        // Monitor bounds are built from integer RECT values, so these casts lose nothing on the
        // path from CaptureDisplays.
        var x = (int)pixels.X;
        var y = (int)pixels.Y;
        var w = (int)pixels.Width;
        var h = (int)pixels.Height;

        // The DC for window 0 spans the whole virtual screen, so x and y may be any monitor's
        // origin, including negative ones.
        var screenDC = Native.GetDC(0);
        if (screenDC == 0)
        {
            throw new InvalidOperationException("GetDC failed.");
        }
        // Handles start at zero so the finally block frees only what was actually created.
        IntPtr memDC = 0;
        IntPtr dib = 0;
        IntPtr previous = 0;
        try
        {
            memDC = Native.CreateCompatibleDC(screenDC);
            if (memDC == 0)
            {
                throw new InvalidOperationException("CreateCompatibleDC failed.");
            }

            var bitmapInfo = new Native.BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
                biWidth = w,
                biHeight = -h, // negative height = top-down
                biPlanes = 1,
                biBitCount = 32,
                biCompression = Native.BI_RGB
            };
            // bits receives the DIB's pixel memory, which GDI owns and frees with DeleteObject; it
            // is read directly below.
            dib = Native.CreateDIBSection(screenDC, ref bitmapInfo, Native.DIB_RGB_COLORS, out var bits, 0, 0);
            if (dib == 0 || bits == 0)
            {
                throw new InvalidOperationException("CreateDIBSection failed.");
            }

            // BitBlt writes into whatever bitmap is selected into the memory DC; the old object is
            // kept so it can be put back before deletion.
            previous = Native.SelectObject(memDC, dib);
            // SRCCOPY and CAPTUREBLT share no bits, so adding them equals OR-ing them.
            if (!Native.BitBlt(memDC, 0, 0, w, h, screenDC, x, y, Native.SRCCOPY + Native.CAPTUREBLT))
            {
                throw new InvalidOperationException("BitBlt failed.");
            }

            // Ensure GDI writing to the DIB section is completed before we read the buffer directly.
            _ = Native.GdiFlush();

            // SKColorType.Bgra8888 byte order = B,G,R,A, the same as the DIB.
            // GDI may leave pixels with alpha 0, so the alpha of every pixel is set to 0xFF.
            var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(w, h, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));
            var source = (byte*)bits;
            var destination = (byte*)bitmap.GetPixels();
            // A 32bpp DIB row is exactly w times 4 bytes since rows already align to four bytes,
            // while the Skia stride is taken from RowBytes.
            var sourceStride = (long)w * 4;
            var destinationStride = bitmap.RowBytes;
            for (var row = 0; row < h; row++)
            {
                var from = (uint*)(source + (row * sourceStride));
                var to = (uint*)(destination + (row * destinationStride));
                for (var column = 0; column < w; column++)
                {
                    // On little-endian the high byte of the uint is the fourth byte, the alpha;
                    // e.g. 0x00336699 becomes 0xFF336699 with B, G and R unchanged.
                    to[column] = from[column] | 0xFF000000u;
                }
            }

            return bitmap;
        }
        finally
        {
            // The original object is selected back first because a bitmap still selected into a DC
            // cannot be deleted.
            if (previous != 0)
            {
                _ = Native.SelectObject(memDC, previous);
            }
            if (dib != 0)
            {
                _ = Native.DeleteObject(dib);
            }
            if (memDC != 0)
            {
                _ = Native.DeleteDC(memDC);
            }
            // The screen DC is released on every path, including those that throw after GetDC
            // succeeded.
            _ = Native.ReleaseDC(0, screenDC);
        }
    }

    /// <summary>Monitor scale factor (96 DPI = 1.0).</summary>
    private static double ScaleOf(IntPtr monitor)
    {
        try
        {
            // Only a zero HRESULT with a positive DPI is used; e.g. 120 DPI gives 1.25, anything
            // else falls through to 1.0.
            if (Native.GetDpiForMonitor(monitor, Native.MDT_EFFECTIVE_DPI, out uint dpiX, out _) == 0 && dpiX > 0)
            {
                return dpiX / 96.0;
            }
        }
        catch (Exception)
        {
            // Fall back to 1.0 if shcore is unavailable.
        }

        return 1.0;
    }

    /// <summary>
    /// Marks this process's top-level windows with <see cref="Native.WDA_EXCLUDEFROMCAPTURE"/> so they're excluded from the capture.
    /// Returns the handles to restore and sets <paramref name="anyVisible"/> to true if one of them is visible on screen.
    /// </summary>
    private static List<IntPtr> ExcludeOwnWindowsFromCapture(out bool anyVisible)
    {
        anyVisible = false;

        // A set merges handles found by both EnumWindows and the WPF window list, so no window is
        // processed twice.
        var candidates = new HashSet<IntPtr>(WindowEnumerator.OwnWindowHandles());

        // Windows of the WPF application are also included.
        if (System.Windows.Application.Current is { } app)
        {
            foreach (var window in app.Windows.OfType<System.Windows.Window>())
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                // A WPF window whose native handle has not been created yet returns zero and is
                // skipped.
                if (hwnd != IntPtr.Zero)
                {
                    _ = candidates.Add(hwnd);
                }
            }
        }

        var applied = new List<IntPtr>();
        foreach (var hWnd in candidates)
        {
            // A window that already has an affinity other than WDA_NONE is left as it is.
            if (!Native.GetWindowDisplayAffinity(hWnd, out uint original) || original != Native.WDA_NONE)
            {
                // Such windows are never added to the list, so the restore loop cannot reset them
                // to WDA_NONE.
                continue;
            }

            if (!Native.SetWindowDisplayAffinity(hWnd, Native.WDA_EXCLUDEFROMCAPTURE))
            {
                // A window whose affinity could not be set is not recorded, so nothing is restored
                // for it.
                continue;
            }

            applied.Add(hWnd);
            // Only windows actually excluded count toward anyVisible, so hidden or unchanged
            // windows do not trigger the settle delay.
            if (Native.IsWindowVisible(hWnd))
            {
                anyVisible = true;
            }
        }

        return applied;
    }

    /// <summary>
    /// P/Invoke for window exclusion from capture + GDI screen capture.
    /// </summary>
    private static class Native
    {
        /// <summary><c>SetWindowDisplayAffinity</c> value = exclude from capture.</summary>
        public const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

        /// <summary><c>SetWindowDisplayAffinity</c> value = normal display state.</summary>
        public const uint WDA_NONE = 0x00000000;

        /// <summary>The primary monitor flag in MONITORINFO.dwFlags.</summary>
        public const uint MONITORINFOF_PRIMARY = 0x00000001;

        /// <summary>DPI per monitor <c>MDT_EFFECTIVE_DPI</c>.</summary>
        public const int MDT_EFFECTIVE_DPI = 0;

        /// <summary>BITMAPINFOHEADER compression = uncompressed.</summary>
        public const uint BI_RGB = 0;

        /// <summary>DIB color table holds RGB values.</summary>
        public const uint DIB_RGB_COLORS = 0;

        /// <summary><c>BitBlt</c> ROP: Copy pixel value as is.</summary>
        public const uint SRCCOPY = 0x00CC0020;

        /// <summary><c>BitBlt</c> flag: include layered windows in the copy.</summary>
        public const uint CAPTUREBLT = 0x40000000;

        [DllImport("user32.dll")]
        public static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFOEX info);

        /// <summary>Requires Windows 8.1 shcore.dll.</summary>
        [DllImport("shcore.dll")]
        public static extern int GetDpiForMonitor(nint hMonitor, int dpiType, out uint dpiX, out uint dpiY);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT point);

        [DllImport("user32.dll")]
        public static extern nint GetDC(nint hwnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(nint hwnd, nint hdc);

        [DllImport("gdi32.dll")]
        public static extern nint CreateCompatibleDC(nint hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(nint hdc);

        [DllImport("gdi32.dll")]
        public static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER bmi, uint usage,
                                                   out nint bits, nint section, uint offset);

        [DllImport("gdi32.dll")]
        public static extern nint SelectObject(nint hdc, nint obj);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(nint obj);

        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(nint hdcDest, int x, int y, int width, int height,
                                         nint hdcSrc, int srcX, int srcY, uint rop);

        /// <summary>Completes pending GDI drawing.</summary>
        [DllImport("gdi32.dll")]
        public static extern bool GdiFlush();

        [DllImport("user32.dll")]
        public static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

        [DllImport("user32.dll")]
        public static extern bool GetWindowDisplayAffinity(IntPtr hwnd, out uint affinity);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hwnd);

        /// <summary>Waits for the next DWM composition pass.</summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmFlush();

        /// <summary>Callback of <c>EnumDisplayMonitors</c>.</summary>
        public delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, ref RECT rect, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// CharSet.Unicode pairs with the Unicode GetMonitorInfo import, so szDevice is marshalled
        /// as UTF-16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;

            /// <summary>
            /// The fixed 32-character buffer makes Marshal.SizeOf return the size GetMonitorInfo
            /// expects for the extended struct.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }

        /// <summary>
        /// Field order and sizes must mirror the native header exactly, since biSize tells GDI
        /// which header it is reading.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }
    }
}
