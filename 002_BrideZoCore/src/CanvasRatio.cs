/*
 * Models a canvas aspect ratio as one of three records: automatic, a fixed width-to-height pair,
 * or an exact pixel size. Value and PixelSize read the kind through pattern matching. Expanding
 * uses both to grow a selection on one axis to the target ratio, and it rounds only when no exact
 * pixel size is set. Custom checks user input before it builds a fixed ratio. Preset and IsCustom
 * match by record equality of the stored parts, so Fixed(32, 18) matches no preset, and Fixed(16,
 * 9) always resolves to the first 16:9 entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace BrideZo.Core;
/// <summary>
/// 캔버스 종횡비 (자동/고정/정확한 픽셀).
/// <see cref="PixelSize"/>의 유무가 확장 시 반올림 여부를 정한다.
/// </summary>
public abstract record CanvasRatio {
    /// <summary>사용자 입력 너비/높이의 하한.</summary>
    public const double AllowedMin = 1.0;
    /// <summary>사용자 입력 너비/높이의 상한.</summary>
    public const double AllowedMax = 100.0;
    /// <summary>비율(= width/height). 자동 모드이거나 크기가 0 이하이면 null.</summary>
    public double? Value => this switch {
        FixedRatio { Width: > 0, Height: > 0 } fixedRatio => fixedRatio.Width / fixedRatio.Height,
        SizeRatio { Width: > 0, Height: > 0 } sizeRatio => sizeRatio.Width / (double)sizeRatio.Height,
        _ => null,
    };
    /// <summary>
    /// 정확한 픽셀 크기. <see cref="SizeRatio"/>이고 크기가 양수일 때만 값이 있다.
    /// </summary>
    public (int Width, int Height)? PixelSize =>
        this is SizeRatio { Width: > 0, Height: > 0 } sizeRatio
            ? (sizeRatio.Width, sizeRatio.Height)
            : null;
    /// <summary>
    /// 기준 사각형을 목표 종횡비가 되도록 중심 기준으로 확장한다:
    /// <list type="bullet">
    /// <item/><description>정확한 픽셀 크기(SizeRatio): 반올림 없이 확장.</description>
    /// <item/><description>고정 비율 (FixedRatio): 늘어나는 변을 올림하고 이동량을 내림.</description>
    /// <item/><description>자동 비율 (AutoRatio): 기준을 그대로 돌려준다.</description>
    /// </list>
    /// </summary>
    public RectD Expanding(RectD baseRect) {
        // Automatic ratios, zero or negative ratio parts, and empty or inverted base rectangles
        // all return the base unchanged, so nothing below divides by a zero height.
        if (Value is not { } ratio || baseRect.Width <= 0 || baseRect.Height <= 0) return baseRect;
        var currentRatio = baseRect.Width / baseRect.Height;
        // A ratio that already matches within 1e-9 is returned as is, because the fixed-ratio path
        // could still round the grown side up and shift the rectangle.
        if (Math.Abs(currentRatio - ratio) <= 1e-9) return baseRect;
        // Exact pixel sizes skip rounding so the result keeps the precise target. Fixed ratios
        // round the grown side up and the shift down, so a whole-numbered base stays whole.
        var pixel = PixelSize is not null;
        if (currentRatio < ratio) {
            // 너비가 좁다 — 높이에 비율을 곱한 너비로 늘리고 좌우로 절반씩 넓힌다.
            var newWidth = pixel
                ? baseRect.Height * ratio
                : Math.Ceiling(baseRect.Height * ratio);
            // For a 100 by 100 base and Fixed(16, 9), ceil(177.78) gives 178 and the shift to the
            // left is 39, so each side grows by 39.
            var leftShift = pixel
                ? (newWidth - baseRect.Width) / 2
                : Math.Floor((newWidth - baseRect.Width) / 2);
            // Height and MinY are kept, and only the horizontal span changes. When the growth is
            // odd, the floored shift puts the extra unit on the right.
            return new RectD(baseRect.MinX - leftShift, baseRect.MinY, newWidth, baseRect.Height);
        }
        // 높이가 작다 — 너비를 비율로 나눈 높이로 늘리고 위아래로 절반씩 넓힌다.
        var newHeight = pixel ? baseRect.Width / ratio : Math.Ceiling(baseRect.Width / ratio);
        // For a 200 by 100 base and Fixed(1, 1), the new height is 200 and the upward shift is 50.
        var upShift = pixel
            ? (newHeight - baseRect.Height) / 2
            : Math.Floor((newHeight - baseRect.Height) / 2);
        // Width and MinX are kept, and any odd extra unit goes below.
        return new RectD(baseRect.MinX, baseRect.MinY - upShift, baseRect.Width, newHeight);
    }

    /// <summary>
    /// 사용자 입력 종횡비 검사.
    /// 너비/높이가 〔<see cref="AllowedMin"/>, <see cref="AllowedMax"/>〕 밖이거나 비율(= width/height)이
    /// 〔1:20, 20:1〕 밖이면 null.
    /// </summary>
    public static CanvasRatio? Custom(double width, double height) {
        // Both parts must lie in 1 to 100 inclusive, so the division below never sees a zero
        // height.
        if (width is < AllowedMin or > AllowedMax || height is < AllowedMin or > AllowedMax) return null;
        var value = width / height;
        // Keeps the ratio within 1:20 to 20:1 inclusive: 5 by 100 gives 0.05 and passes, while 4
        // by 100 gives 0.04 and is rejected.
        if (value is < 0.05 or > 20) return null;
        // Custom input always becomes a fixed ratio, never an exact pixel size.
        return Fixed(width, height);
    }

    /// <summary>고정 종횡비.</summary>
    public static CanvasRatio Fixed(double width, double height) => new FixedRatio(width, height);

    /// <summary>픽셀 단위의 정확한 종횡비.</summary>
    public static CanvasRatio Size(int width, int height) => new SizeRatio(width, height);

    /// <summary>제스처로 조정되며 고정 비율이 없는 모드.</summary>
    public static CanvasRatio Auto { get; } = new AutoRatio();

    /// <summary>
    /// 미리 정의된 종횡비 후보 목록.
    /// </summary>
    public static IReadOnlyList<RatioPreset> Presets { get; } = [
        new("4:3", Fixed(4, 3), null),
        new("3:2", Fixed(3, 2), null),
        new("16:9", Fixed(16, 9), null),
        new("1:1", Fixed(1, 1), null),
        new("Open Graph", Size(1200, 630), "1200 × 630"),
        new("Twitter", Fixed(16, 9), "1600 × 900"),
        new("Facebook", Fixed(1200, 630), "1200 × 630"),
        new("Instagram", Fixed(4, 5), "1080 × 1350"),
        new("LinkedIn", Fixed(1200, 627), "1200 × 627"),
        new("YouTube", Fixed(16, 9), "1280 × 720"),
        new("Pinterest", Fixed(2, 3), "1000 × 1500"),
        new("Reddit", Fixed(1200, 628), "1200 × 628"),
        new("Snapchat", Fixed(9, 16), "1080 × 1920"),
    ];

    /// <summary>
    /// iPhone App Store 스크린샷 규격.
    /// </summary>
    public static IReadOnlyList<DeviceSize> IPhoneAppStoreSizes { get; } = [
        new("6.9″", 1320, 2868),
        new("6.7″", 1290, 2796),
        new("6.5″", 1284, 2778),
        new("6.3″", 1206, 2622),
        new("6.1″", 1179, 2556),
        new("5.5″", 1242, 2208),
    ];

    /// <summary>
    /// 이 종횡비와 같은 비율을 가진 첫 미리 정의 후보. 없으면 null.
    /// </summary>
    public RatioPreset? Preset => Presets.FirstOrDefault(p => p.Ratio == this);
    /// <summary>
    /// 픽셀 크기가 세로 또는 가로 방향으로 일치하는 iPhone 규격. 없으면 null.
    /// </summary>
    public DeviceSize? IPhoneAppStoreSize {
        get {
            // Only positive exact pixel sizes can match, so fixed and automatic ratios give null.
            if (PixelSize is not { } size) return null;
            // Either orientation matches, so Size(2796, 1290) and Size(1290, 2796) both find the
            // 1290 by 2796 entry. The first match in list order wins.
            return IPhoneAppStoreSizes.FirstOrDefault(d =>
                (d.Width == size.Width && d.Height == size.Height)
                || (d.Height == size.Width && d.Width == size.Height));
        }
    }
    /// <summary>미리 정의 목록에 없는 임의의 고정 비율이면 참.</summary>
    public bool IsCustom => this is FixedRatio && Preset is null;
    /// <summary>
    /// 종횡비 후보 한 항목.
    /// </summary>
    public sealed record RatioPreset(string Title, CanvasRatio Ratio, string? SizeHint) {
        public string Id => Title;
    }
    /// <summary>
    /// 고정 기기 규격.
    /// </summary>
    public sealed record DeviceSize(string Inches, int Width, int Height) {
        public string Id => Inches;
        /// <summary>
        /// Landscape swaps the stored sides, so 1320 by 2868 becomes Size(2868, 1320).
        /// </summary>
        public CanvasRatio Ratio(bool landscape) => landscape ? Size(Height, Width) : Size(Width, Height);
    }
}
/// <summary>
/// 자동 비율. 제스처로 조정되며 고정 비율이 없다.
/// </summary>
public sealed record AutoRatio : CanvasRatio;
/// <summary>
/// 고정 비율.
/// </summary>
public sealed record FixedRatio(double Width, double Height) : CanvasRatio;
/// <summary>
/// 정확한 픽셀 크기.
/// </summary>
public sealed record SizeRatio(int Width, int Height) : CanvasRatio;
