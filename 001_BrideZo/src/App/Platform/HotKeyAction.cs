/*
 * Four action values numbered 0 to 3 by order, so reordering them changes their numbers.
 */
namespace BrideZo.App.Platform;

public enum HotKeyAction
{
    Area,
    Window,
    FullScreen,
    Clipboard,
}
