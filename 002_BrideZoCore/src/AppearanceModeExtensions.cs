/*
 * Maps each appearance mode to a title passed through Loc.L. Any value not listed falls back to
 * its enum name.
 */
namespace BrideZo.Core;
/// <summary>
/// 외관 모드를 표시할 때 쓰는 지역화된 제목.
/// </summary>
public static class AppearanceModeExtensions {
        public static string Title(this AppearanceMode mode) => mode switch {
            AppearanceMode.System => Loc.L("시스템"),
            AppearanceMode.Light => Loc.L("라이트"),
            AppearanceMode.Dark => Loc.L("다크"),
            _ => mode.ToString(),
        };
}
