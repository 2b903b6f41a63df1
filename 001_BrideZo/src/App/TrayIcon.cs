/*
 * Shows a Windows Forms tray icon whose context menu is rebuilt each time it opens, so the
 * shortcut labels follow the current bindings in hotKeys. Every menu entry hands its action to the
 * WPF dispatcher instead of running it inside the click handler. The three capture entries also
 * wait a fixed delay on a timer first. The icon comes from re-encoding one frame of the packaged
 * .ico as PNG and taking a native handle from it, which the class owns and releases in Dispose
 * along with the menu items.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Forms;
using Application = System.Windows.Application;
using BrideZo.App.Platform;
using BrideZo.Core;

namespace BrideZo.App;

public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// Wait in milliseconds between clicking a capture entry and running it; only the three capture
    /// items pass this value.
    /// </summary>
    private const int CaptureDelayMs = 250;

    private readonly AppController controller;
    private readonly HotKeyCenter hotKeys;
    private readonly NotifyIcon notifyIcon;
    private readonly ContextMenuStrip menu = new();
    /// <summary>
    /// Native HICON made by GetHicon in LoadIcon; Icon.FromHandle does not take ownership of it, so
    /// Dispose destroys it.
    /// </summary>
    private readonly nint iconHandle;

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    public TrayIcon(AppController controller, HotKeyCenter hotKeys)
    {
        this.controller = controller;
        this.hotKeys = hotKeys;

        var icon = LoadIcon(out this.iconHandle);

        // Rebuilding on Opening picks up shortcut changes made since the menu was last shown.
        menu.Opening += (_, _) => Populate();
        notifyIcon = new NotifyIcon
        {
            Icon = icon,
            Text = "brideZo",
            ContextMenuStrip = menu,
            Visible = true
        };
        notifyIcon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) controller.ShowWelcome();
        };
        notifyIcon.MouseDoubleClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) controller.ShowWelcome();
        };

        // First fill, so the menu has items before any Opening event fires.
        Populate();
    }

    public void Dispose()
    {
        // Hiding the icon before disposing it takes it off the tray at once.
        notifyIcon.Visible = false;
        notifyIcon.Dispose();
        ClearMenu();
        menu.Dispose();
        // Zero means there is no native handle to release.
        if (iconHandle != nint.Zero)
        {
            DestroyIcon(iconHandle);
        }
    }

    private void Populate()
    {
        ClearMenu();
        menu.Items.Add(ActionItem(HotKeyAction.Area, controller.CaptureArea, delayMs: CaptureDelayMs));
        menu.Items.Add(ActionItem(HotKeyAction.Window, controller.CaptureWindow, delayMs: CaptureDelayMs));
        menu.Items.Add(ActionItem(HotKeyAction.FullScreen, controller.CaptureFullScreen, delayMs: CaptureDelayMs));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(ActionItem(HotKeyAction.Clipboard, controller.OpenFromClipboard));
        menu.Items.Add(Item(Loc.L("파일 열기…"), controller.OpenFile));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Item(Loc.L("설정…"), controller.ShowSettings));
        menu.Items.Add(Item(Loc.L("시작 창 보기"), controller.ShowWelcome));
        menu.Items.Add(Item(Loc.L("☕ 커피 한 잔 사주기…"), Support.Open));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Item(Loc.L("brideZo 종료"), controller.Quit));
    }

    private void ClearMenu()
    {
        // The items are copied first because Clear only detaches them, and they still have to be
        // disposed afterwards.
        var items = menu.Items.Cast<ToolStripItem>().ToList();
        menu.Items.Clear();
        foreach (var item in items)
        {
            item.Dispose();
        }
    }

    private System.Windows.Forms.ToolStripMenuItem ActionItem(HotKeyAction action, Action run, int delayMs = 0)
    {
        var item = Item(action.Title(), run, delayMs);
        var shortcut = hotKeys.ShortcutFor(action);
        // An action with no bound shortcut shows no key text on the right of its entry.
        if (shortcut is not null)
        {
            item.ShortcutKeyDisplayString = shortcut.DisplayString;
        }
        return item;
    }

    private static System.Windows.Forms.ToolStripMenuItem Item(string title, Action run, int delayMs = 0)
    {
        var item = new System.Windows.Forms.ToolStripMenuItem(title);
        // The handler only schedules run, so the action starts after the menu has finished
        // closing.
        item.Click += (_, _) => RunAfterMenuClosed(run, delayMs);
        return item;
    }

    private static void RunAfterMenuClosed(Action action, int delayMs)
    {
        var dispatcher = Application.Current.Dispatcher;
        // With a delay of zero or less, the action is queued at Background priority, which runs
        // after pending input and rendering.
        if (delayMs <= 0)
        {
            dispatcher.BeginInvoke(DispatcherPriority.Background, action);
        }
        else
        {
            // With a positive delay, a timer is used only once: stopping it on the first Tick
            // keeps it from firing again. With 250, the action runs once, about 250 ms after the
            // click.
            var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(delayMs)
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                action();
            };
            timer.Start();
        }
    }

    private static System.Drawing.Icon LoadIcon(out nint handle)
    {
        var decoder = BitmapDecoder.Create(
            new Uri("pack://application:,,,/Assets/AppIcon.ico"),
            BitmapCreateOptions.None,
            BitmapCacheOption.OnLoad);
        // Picks the smallest frame at least as wide as the system small-icon size. For frames of
        // 16, 32 and 48 and a target of 20, it picks 32. If no frame is wide enough, it falls back
        // to the widest one.
        var target = SystemInformation.SmallIconSize.Width;
        var frame =
            decoder.Frames.Where(f => f.PixelWidth >= target).OrderBy(f => f.PixelWidth).FirstOrDefault()
            ?? decoder.Frames.OrderByDescending(f => f.PixelWidth).First();
        var png = new PngBitmapEncoder();
        png.Frames.Add(frame);
        using var stream = new MemoryStream();
        png.Save(stream);
        stream.Position = 0;
        using var bitmap = new System.Drawing.Bitmap(stream);
        // The HICON outlives the bitmap, which is disposed on return; the handle goes back to the
        // constructor for release in Dispose.
        handle = bitmap.GetHicon();
        return System.Drawing.Icon.FromHandle(handle);
    }
}
