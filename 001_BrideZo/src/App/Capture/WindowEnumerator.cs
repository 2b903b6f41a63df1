/*
 * Lists top-level windows of other processes that a user could pick, in the order EnumWindows
 * reports them, and finds the first one under a point. Each handle passes through Describe, which
 * applies a chain of visibility, style, class and size filters and returns null for any window
 * that fails. Survivors carry a frame in physical pixels, an owner process name and a title. Owner
 * names are cached per process for one enumeration only. OwnWindowHandles serves the capture
 * exclusion in ScreenCapturer and, unlike the list, keeps hidden and minimized windows too.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BrideZo.Core;

namespace BrideZo.App.Capture;

/// <summary>
/// List of on-screen windows for window mode. Excludes our own windows, tool windows,
/// cloaked (hidden) windows, nearly transparent layered windows and small ones, sorted with top-most first.
/// </summary>
public static class WindowEnumerator
{
    /// <summary>OS desktop/taskbar classes that are not app windows.</summary>
    private static readonly HashSet<string> ExcludedClasses = new(StringComparer.Ordinal)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd"
    };

    /// <summary>Windows smaller than 40 DIPs in width or height are not candidates (icon-only windows).</summary>
    private const double MinimumSize = 40;

    /// <summary>
    /// Top-level windows of this process (for the capture exclusion target).
    /// </summary>
    internal static List<IntPtr> OwnWindowHandles()
    {
        // EnumWindows visits only top-level windows, and no visibility test is applied, so hidden
        // windows of this process are included.
        var own = (uint)Environment.ProcessId;
        List<IntPtr> handles = [];
        Native.EnumWindows((hWnd, _) =>
        {
            Native.GetWindowThreadProcessId(hWnd, out uint pid);
            if (pid == own)
            {
                handles.Add(hWnd);
            }
            return true;
        }, 0);
        return handles;
    }

    /// <summary>
    /// List of eligible windows, front to back.
    /// </summary>
    public static List<WindowInfo> WindowsFrontToBack()
    {
        var ownPid = (uint)Environment.ProcessId;
        // Caching names by PID means a process with many windows is opened only once per call.
        Dictionary<uint, string> owners = [];
        var windows = new List<WindowInfo>();
        // EnumWindows reports windows in z-order from the top, which is what lets TopWindow take
        // the first match as the front-most.
        Native.EnumWindows((hWnd, _) =>
        {
            var info = Describe(hWnd, ownPid, owners);
            if (info is not null)
            {
                windows.Add(info);
            }
            return true;
        }, 0);
        return windows;
    }

    /// <summary>The top-most window containing <paramref name="point"/>, or null.</summary>
    public static WindowInfo? TopWindow(PointD point, IReadOnlyList<WindowInfo> windows)
    {
        // With overlapping windows the first frame containing the point wins, so the list must be
        // front to back and the point in the same pixel space as the frames.
        foreach (WindowInfo window in windows)
        {
            if (window.Frame.Contains(point))
            {
                return window;
            }
        }

        return null;
    }

    /// <summary>Window description, or null if the window is not a candidate.</summary>
    private static WindowInfo? Describe(IntPtr hWnd, uint ownPid, Dictionary<uint, string> owners)
    {
        // Hidden and minimized windows have no on-screen area to pick.
        if (!Native.IsWindowVisible(hWnd) || Native.IsIconic(hWnd))
        {
            return null;
        }
        _ = Native.GetWindowThreadProcessId(hWnd, out uint pid);
        if (pid == ownPid)
        {
            return null;
        }

        // One extended-style read serves both the tool-window test and the layered test below.
        uint style = Native.GetWindowLong(hWnd, Native.GWL_EXSTYLE);
        if ((style & Native.WS_EX_TOOLWINDOW) != 0)
        {
            return null; // Tool windows
        }
        // Cloaked windows exist on the desktop but are not on screen (e.g. on other virtual desktops).
        if (Native.DwmGetWindowAttribute(hWnd, Native.DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0)
        {
            return null;
        }
        // Layered windows with an almost transparent alpha (invisible helper windows).
        if ((style & Native.WS_EX_LAYERED) != 0 &&
            Native.GetLayeredWindowAttributes(hWnd, out _, out byte alpha, out uint flags) &&
            (flags & Native.LWA_ALPHA) != 0 && alpha <= 2)
        {
            // Alpha of 2 or less out of 255 counts as invisible; alpha is only trusted when
            // LWA_ALPHA is set, so color-key layered windows stay in the list.
            return null;
        }

        var className = new StringBuilder(256);
        // A failed class-name read returns 0 and the window is kept rather than dropped.
        if (Native.GetClassName(hWnd, className, className.Capacity) > 0 &&
            ExcludedClasses.Contains(className.ToString()))
        {
            return null;
        }

        if (!TryGetFrame(hWnd, out RectD frame))
        {
            return null;
        }
        var dpi = Native.GetDpiForWindow(hWnd);
        var scale = dpi > 0 ? dpi / 96.0 : 1.0;
        // Size is compared in DIPs using the window's own DPI; e.g. at 192 DPI a frame 90 pixels
        // wide is 45 DIPs and passes, while 70 pixels is 35 DIPs and is dropped.
        if (frame.Width / scale < MinimumSize || frame.Height / scale < MinimumSize)
        {
            return null;
        }

        if (!owners.TryGetValue(pid, out var owner))
        {
            owner = OwnerName(pid);
            // The name is cached even when empty, so a process that cannot be opened is not
            // retried for its other windows.
            owners[pid] = owner;
        }
        return new WindowInfo((uint)hWnd, frame, owner, TitleOf(hWnd));
    }

    /// <summary>
    /// DWMWA_EXTENDED_FRAME_BOUNDS (visible frame without shadows), or GetWindowRect if that fails.
    /// </summary>
    private static bool TryGetFrame(IntPtr hWnd, out RectD frame)
    {
        // frame is assigned first so every return path sets the out parameter.
        frame = RectD.Zero;
        // A nonzero HRESULT falls back to GetWindowRect, whose rectangle includes the invisible
        // borders that the DWM bounds leave out.
        if (Native.DwmGetWindowAttribute(hWnd, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out Native.RECT ext,
                                         Marshal.SizeOf<Native.RECT>()) != 0)
        {
            if (!Native.GetWindowRect(hWnd, out ext))
            {
                return false;
            }
        }
        frame = RectD.FromLTRB(ext.Left, ext.Top, ext.Right, ext.Bottom);
        // Frames under one pixel are rejected here, before the DIP size test in Describe.
        return frame.Width >= 1 && frame.Height >= 1;
    }

    /// <summary>Window title (empty if none).</summary>
    private static string TitleOf(IntPtr hWnd)
    {
        // The length excludes the terminator, which is why the buffer below gets one extra
        // character.
        var length = Native.GetWindowTextLength(hWnd);
        if (length <= 0)
        {
            return "";
        }

        var text = new StringBuilder(length + 1);
        _ = Native.GetWindowText(hWnd, text, text.Capacity);
        return text.ToString();
    }

    /// <summary>Owner process image name without extension (empty if the process cannot be opened or queried).</summary>
    private static string OwnerName(uint pid)
    {
        // If the process cannot be opened with this access right, the window gets an empty owner
        // name.
        var process = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero)
        {
            return "";
        }
        try
        {
            var buffer = new StringBuilder(1024);
            // size goes in as the capacity in characters and comes back as the length written;
            // e.g. a path ending in notepad.exe yields notepad.
            var size = buffer.Capacity;
            return Native.QueryFullProcessImageName(process, 0, buffer, ref size)
                ? Path.GetFileNameWithoutExtension(buffer.ToString())
                : "";
        }
        finally
        {
            // The handle is closed on both the success and the failure path.
            _ = Native.CloseHandle(process);
        }
    }

    /// <summary>user32 + dwmapi + kernel32 P/Invoke.</summary>
    private static class Native
    {
        /// <summary>Extended style index.</summary>
        public const int GWL_EXSTYLE = -20;
        /// <summary>Extended style flag = tool window.</summary>
        public const uint WS_EX_TOOLWINDOW = 0x00000080;
        /// <summary>Extended style flag = layered window.</summary>
        public const uint WS_EX_LAYERED = 0x00080000;
        /// <summary>Layered attribute flag: <c>alpha</c> is valid.</summary>
        public const uint LWA_ALPHA = 0x00000002;
        /// <summary>DWM attribute = Actual frame position and size (without shadows).</summary>
        public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        /// <summary>DWM attribute = window is cloaked.</summary>
        public const int DWMWA_CLOAKED = 14;
        /// <summary><c>OpenProcess</c> access right for QueryFullProcessImageName.</summary>
        public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(nint hwnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(nint hwnd);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

        /// <summary>
        /// The style word is read as uint so the flags can be tested with unsigned masks.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        public static extern uint GetWindowLong(nint hwnd, int index);

        [DllImport("user32.dll")]
        public static extern bool GetLayeredWindowAttributes(nint hwnd, out uint colorKey, out byte alpha,
                                                             out uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")]
        public static extern int GetClassName(nint hwnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextLengthW")]
        public static extern int GetWindowTextLength(nint hwnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextW")]
        public static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(nint hwnd, out RECT rect);

        /// <summary>Window DPI.</summary>
        [DllImport("user32.dll")]
        public static extern uint GetDpiForWindow(nint hwnd);

        /// <summary>
        /// Two overloads of the same export let the out value be an int for DWMWA_CLOAKED or a RECT
        /// for the frame bounds; size must match the chosen type.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);

        [DllImport("kernel32.dll")]
        public static extern nint OpenProcess(uint access, bool inheritHandle, uint processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name,
                                                            ref int size);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(nint handle);

        public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
