/*
 * Maps each hotkey action to its display title and lists the actions in the same order the start
 * screen uses for its hints.
 */
using System.Collections.Generic;
using BrideZo.Core;

namespace BrideZo.App.Platform
{
    public static class HotKeyActionExtensions
    {
        /// <summary>
        /// Values outside the four known actions fall back to the enum name.
        /// </summary>
        public static string Title(this HotKeyAction action) => action switch
        {
            HotKeyAction.Area => Loc.L("영역 캡처"),
            HotKeyAction.Window => Loc.L("창 캡처"),
            HotKeyAction.FullScreen => Loc.L("전체 화면 캡처"),
            HotKeyAction.Clipboard => Loc.L("클립보드 이미지 편집"),
            _ => action.ToString()
        };

        public static readonly IReadOnlyList<HotKeyAction> All = new[]
        {
            HotKeyAction.Area,
            HotKeyAction.Window,
            HotKeyAction.FullScreen,
            HotKeyAction.Clipboard
        };
    }
}
