using System;
using System.Windows;

namespace BrideZo
{
    /// <summary>The rotator's start: the WPF application and its main window, which holds the licence.</summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            App app = new App();
            app.Run(new MainWindow { License = new Licensing() });
        }
    }
}
