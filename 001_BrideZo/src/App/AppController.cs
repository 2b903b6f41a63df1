/*
 * The tray app's one controller: it owns the global hot keys and the tray icon, opens editors for
 * captures, clipboard images and files, and keeps one Settings, Welcome and Support window each.
 */
using System.Windows;
using BrideZo.App.Capture;
using BrideZo.App.Editor;
using BrideZo.App.Platform;
using BrideZo.App.Views;
using BrideZo.Core;

namespace BrideZo.App;

public sealed class AppController : IDisposable
{
    private readonly HotKeyCenter hotKeys;
    private readonly TrayIcon trayIcon;
    private readonly List<EditorWindowController> editors = [];
    private SettingsWindow? settingsWindow;
    private WelcomeWindow? welcomeWindow;
    private SupportWindowController? support;
    private bool disposed;

    public static AppController Current { get; private set; } = null!;

    public AppController()
    {
        Current = this;
        hotKeys = new HotKeyCenter(CaptureSettings.Shared, OnHotKey);
        trayIcon = new TrayIcon(this, hotKeys);
        // The reminder shows once a launch, when a week has passed without support, but not in a
        // start at sign-in, which opens no window.
        if (!LoginItem.LaunchedAtLogin && SupportReminder.Shared.CountdownSeconds() is { } seconds) ShowSupport(seconds);
    }

    private void OnHotKey(HotKeyAction action)
    {
        switch (action)
        {
            case HotKeyAction.Area: CaptureArea(); break;
            case HotKeyAction.Window: CaptureWindow(); break;
            case HotKeyAction.FullScreen: CaptureFullScreen(); break;
            case HotKeyAction.Clipboard: OpenFromClipboard(); break;
        }
    }

    public void CaptureArea() => CaptureOverlay.Start(CaptureMode.Area, hotKeys, OpenEditor);

    public void CaptureWindow() => CaptureOverlay.Start(CaptureMode.Window, hotKeys, OpenEditor);

    public void CaptureFullScreen() => CaptureOverlay.FullScreen(OpenEditor);

    public void OpenFromClipboard()
    {
        if (ClipboardImage.Read() is { } loaded) OpenEditor(loaded);
        else MessageBox.Show(Loc.L("클립보드에 이미지가 없습니다."), "brideZo", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public void OpenFile()
    {
        if (EditorWindowController.AskForImages(null) is { } paths) OpenPaths(paths);
    }

    public void OpenPaths(IReadOnlyList<string> paths)
    {
        foreach (var path in paths)
        {
            if (ImageLoading.Load(path) is { } loaded) OpenEditor(loaded);
            else MessageBox.Show(Loc.L("이미지를 열 수 없습니다: %@", System.IO.Path.GetFileName(path)), "brideZo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Non-supporters get the watermark, as Settings tells them.</summary>
    public void OpenEditor(LoadedImage loaded)
    {
        var doc = new EditorDocument(loaded, SupportReminder.Shared.IsSupporter ? null : Watermark.Text);
        var editor = new EditorWindowController(doc, OpenPaths) { OnClose = closed => editors.Remove(closed) };
        editors.Add(editor);
        editor.Show();
    }

    public void ShowSettings()
    {
        if (settingsWindow is null)
        {
            settingsWindow = new SettingsWindow(CaptureSettings.Shared, hotKeys, SupportReminder.Shared, () => ShowSupport(0));
            settingsWindow.Closed += (_, _) => settingsWindow = null;
        }
        Bring(settingsWindow);
    }

    public void ShowWelcome()
    {
        if (welcomeWindow is null)
        {
            welcomeWindow = new WelcomeWindow(CaptureSettings.Shared, CaptureArea, CaptureFullScreen, OpenFromClipboard, OpenFile, OpenPaths);
            welcomeWindow.Closed += (_, _) => welcomeWindow = null;
        }
        Bring(welcomeWindow);
    }

    public void ShowSupport(int countdown)
    {
        support ??= new SupportWindowController(countdown, SupportReminder.Shared) { OnClose = () => support = null };
        support.Show();
    }

    public void Quit()
    {
        foreach (Window window in Application.Current.Windows.Cast<Window>().ToList()) window.Close();
        Dispose();
        Application.Current.Shutdown();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        trayIcon.Dispose();
        hotKeys.Dispose();
    }

    private static void Bring(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }
}
