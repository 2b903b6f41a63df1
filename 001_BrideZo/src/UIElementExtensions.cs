using System;
using System.Windows;
using System.Windows.Threading;

namespace BrideZo
{
    public static class UIElementExtensions
    {
        /// <summary>Lets a pending render happen now, so a message shows before long work on the UI thread.</summary>
        public static void Refresh(this UIElement element)
        {
            element.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
        }
    }
}
