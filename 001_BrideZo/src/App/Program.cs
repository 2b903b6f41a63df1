/*
 * The screenshot tool's start: a tray application that keeps running with no window open.
 */
using System.Windows;
using BrideZo.App.Design;
using BrideZo.App.Platform;
using BrideZo.Core;

namespace BrideZo.App;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var settings = CaptureSettings.Shared;
        // Every text after this reads the chosen language.
        Loc.Initialize(settings.Language);
        Theme.Install(app, settings);
        LoginItem.EnableOnFirstLaunch();
        var controller = new AppController();
        // A start at sign-in stays in the tray.
        if (!LoginItem.LaunchedAtLogin) controller.ShowWelcome();
        app.Exit += (_, _) => controller.Dispose();
        app.Run();
    }
}
