/*
 * Describes each toolbar tool. It gives the annotation kind the tool draws, whether it fills by
 * default, its letter and number keys (also as virtual-key codes), and whether repeating its key
 * cycles size. It also gives the tool's tooltip keys, title and icon name. The catch-all arms in
 * Shortcut, Title and IconName serve CopyText.
 */
using SkiaSharp;

namespace BrideZo.Core;

/// <summary>The tools the toolbar offers.</summary>
public enum Tool
{
    Select = 0,
    Rectangle = 1,
    FilledRectangle = 2,
    Ellipse = 3,
    Polygon = 4,
    Arrow = 5,
    Text = 6,
    Blur = 7,
    Crop = 8,

    /// <summary>Not a drawing tool: drag over text to copy it.</summary>
    CopyText = 9,
}

/// <summary>
/// A letter's virtual key is the code of the uppercase letter, so 'r' gives 0x52. A digit's virtual
/// key is the digit's own code, so '4' gives 0x34. CopyText's letter key comes from the catch-all
/// 'x'.
/// </summary>
public static class ToolExtensions
{
    /// <summary>Tools that put something on the image when dragged.</summary>
    public static AnnotationKind? AnnotationKind(this Tool tool) => tool switch
    {
        Tool.Rectangle or Tool.FilledRectangle => BrideZo.Core.AnnotationKind.Rectangle,
        Tool.Ellipse => BrideZo.Core.AnnotationKind.Ellipse,
        Tool.Polygon => BrideZo.Core.AnnotationKind.Polygon,
        Tool.Arrow => BrideZo.Core.AnnotationKind.Arrow,
        Tool.Text => BrideZo.Core.AnnotationKind.Text,
        Tool.Blur => BrideZo.Core.AnnotationKind.Blur,
        _ => null,
    };

    /// <summary>
    /// This is the toolbar order, which is the same as the enum values 0 to 9.
    /// </summary>
    public static readonly Tool[] All =
    [
        Tool.Select, Tool.Rectangle, Tool.FilledRectangle, Tool.Ellipse, Tool.Polygon,
        Tool.Arrow, Tool.Text, Tool.Blur, Tool.Crop, Tool.CopyText,
    ];

    /// <summary>
    /// Rectangle and FilledRectangle map to the same annotation kind, so this flag is what tells
    /// them apart.
    /// </summary>
    public static bool FillsByDefault(this Tool tool) =>
        tool is Tool.FilledRectangle or Tool.Ellipse or Tool.Polygon;

    /// <summary>The letter key that selects this tool.</summary>
    public static char Shortcut(this Tool tool) => tool switch
    {
        Tool.Select => 'v',
        Tool.Rectangle => 'r',
        Tool.FilledRectangle => 'f',
        Tool.Ellipse => 'e',
        Tool.Polygon => 'p',
        Tool.Arrow => 'a',
        Tool.Text => 't',
        Tool.Blur => 'b',
        Tool.Crop => 'c',
        _ => 'x',
    };

    /// <summary>
    /// The number that selects it instead: text/arrow/blur/rect/filled-rect/
    /// ellipse/polygon are 1-7, then 8/9 for crop and text copy.
    /// </summary>
    public static char? NumberShortcut(this Tool tool) => tool switch
    {
        Tool.Text => '1',
        Tool.Arrow => '2',
        Tool.Blur => '3',
        Tool.Rectangle => '4',
        Tool.FilledRectangle => '5',
        Tool.Ellipse => '6',
        Tool.Polygon => '7',
        Tool.Crop => '8',
        Tool.CopyText => '9',
        _ => null,
    };

    /// <summary>The letter key, as a virtual-key code (Windows maps A-Z this way).</summary>
    public static ushort LetterVirtualKey(this Tool tool) => (ushort)char.ToUpperInvariant(tool.Shortcut());

    /// <summary>The number key, as a virtual-key code, where the tool has one.</summary>
    public static ushort? NumberVirtualKey(this Tool tool) =>
        tool.NumberShortcut() is { } character ? (ushort)character : null;

    /// <summary>
    /// Every virtual key this tool answers to, letter first, then the
    /// number where the tool has one.
    /// </summary>
    public static ushort[] VirtualKeys(this Tool tool) =>
        tool.NumberVirtualKey() is { } number ? [tool.LetterVirtualKey(), number] : [tool.LetterVirtualKey()];

    /// <summary>
    /// Tools whose key, pressed again, steps to the next size: rectangle,
    /// arrow and text.
    /// </summary>
    public static bool CyclesSizeOnRepeat(this Tool tool) =>
        tool is Tool.Rectangle or Tool.Arrow or Tool.Text;

    /// <summary>The tool's keys for the hover tooltip: "T, 1".</summary>
    public static string ShortcutHint(this Tool tool)
    {
        var letter = char.ToUpperInvariant(tool.Shortcut()).ToString();
        // Text gives "T, 1". Select, which has no number key, gives just "V".
        return tool.NumberShortcut() is { } number ? $"{letter}, {number}" : letter;
    }

    /// <summary>
    /// The catch-all arm is the title for CopyText.
    /// </summary>
    public static string Title(this Tool tool) => tool switch
    {
        Tool.Select => Loc.L("선택"),
        Tool.Rectangle => Loc.L("사각형(테두리)"),
        Tool.FilledRectangle => Loc.L("사각형(채움)"),
        Tool.Ellipse => Loc.L("원/타원(채움)"),
        Tool.Polygon => Loc.L("다각형(채움)"),
        Tool.Arrow => Loc.L("화살표"),
        Tool.Text => Loc.L("텍스트"),
        Tool.Blur => Loc.L("블러"),
        Tool.Crop => Loc.L("자르기"),
        _ => Loc.L("텍스트 추출"),
    };

    /// <summary>The name of the icon asset for the toolbar.</summary>
    public static string IconName(this Tool tool) => tool switch
    {
        Tool.Select => "cursor",
        Tool.Rectangle => "rect",
        Tool.FilledRectangle => "rect-fill",
        Tool.Ellipse => "ellipse",
        Tool.Polygon => "polygon",
        Tool.Arrow => "arrow",
        Tool.Text => "type",
        Tool.Blur => "drop",
        Tool.Crop => "crop",
        _ => "scan-text",
    };
}
