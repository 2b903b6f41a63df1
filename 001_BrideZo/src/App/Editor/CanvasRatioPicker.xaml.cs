/*
 * Shows a card of canvas ratio choices for one EditorDocument: automatic, fixed presets, a custom
 * ratio typed into a popover, and iPhone App Store sizes with a portrait or landscape switch.
 * Every choice calls _doc.SetRatio. The whole card is rebuilt from scratch whenever the document's
 * ratio differs from the one last drawn, so selection state is never patched in place. The
 * document subscription lives only while the control is loaded, and a ratio change made while
 * unloaded is caught on the next Loaded.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using BrideZo.Core;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace BrideZo.App.Editor;

// 캔버스 비율 - 고정 비율 + 자동 + 사용자 지정
public partial class CanvasRatioPicker : UserControl
{
    private readonly EditorDocument _doc;
    private readonly Popover _customPopover;
    /// <summary>
    /// Ratio the current card was built for; comparing it with _doc.Ratio skips rebuilds for
    /// unrelated document changes.
    /// </summary>
    private CanvasRatio _shownRatio;
    /// <summary>
    /// Kept so the popover anchors to the pill actually on screen, since every Rebuild replaces it.
    /// </summary>
    private DesignPill? _customPill;
    /// <summary>
    /// Orientation picked by the user, consulted only while the current ratio carries no App Store
    /// size.
    /// </summary>
    private bool _preferLandscape;

    public CanvasRatioPicker(EditorDocument doc)
    {
        InitializeComponent();
        _doc = doc;
        _shownRatio = doc.Ratio;
        _customPopover = new Popover(this, BuildCustomForm);
        Rebuild();
        // Subscribing only while loaded keeps the document's event from referencing an unloaded
        // picker; the check catches ratio changes missed meanwhile.
        Loaded += (_, _) => { _doc.PropertyChanged += OnDocChanged; if (!_doc.Ratio.Equals(_shownRatio)) Rebuild(); };
        Unloaded += (_, _) => _doc.PropertyChanged -= OnDocChanged;
    }

    private void OnDocChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_doc.Ratio.Equals(_shownRatio)) Rebuild();
    }

    private void Rebuild()
    {
        // Recorded before building, so OnDocChanged compares against the ratio this card shows.
        _shownRatio = _doc.Ratio;
        var current = _doc.Ratio;

        var grid = new Design.FlowPanel { Spacing = 6, LineSpacing = 6 };
        grid.Children.Add(new DesignPill(Loc.L("자동"), current.Equals(CanvasRatio.Auto),
            null, () => _doc.SetRatio(CanvasRatio.Auto)));
        foreach (var preset in CanvasRatio.Presets)
        {
            var p = preset;
            // The third argument gets the title joined with the size hint only for presets that
            // have one; otherwise it is null.
            grid.Children.Add(new DesignPill(p.Title, IsSelected(p.Ratio),
                p.SizeHint != null ? $"{p.Title} · {p.SizeHint}" : null,
                () => _doc.SetRatio(p.Ratio)));
        }
        _customPill = MakeCustomPill();
        grid.Children.Add(_customPill);

        var rows = new List<UIElement>
        {
            Ui.RowLabel(Loc.L("비율")),
            grid,
            Ui.Hairline(),
            BuildAppStoreSizes()
        };
        // Every ratio except Auto can pad the canvas, so only Auto omits this hint.
        if (!current.Equals(CanvasRatio.Auto))
            rows.Add(Ui.Hint(Loc.L("비율을 맞추려고 늘어난 영역은 테두리 색으로 채워집니다.")));
        // The export size line appears only for ratios that define an exact pixel size.
        if (current.PixelSize is { } px)
            rows.Add(Ui.Text(Loc.L("내보내기 크기: %lld × %lld px", px.Item1, px.Item2), 12, System.Windows.FontWeights.Medium, "Zc.Brush.Ink"));

        Content = new Design.DesignCard { Content = Ui.VStack(14, rows) };
    }

    // 현재 비율이 세로/가로 중 어느 쪽인지에 따라 버튼을 바꿔 그린다 -
    private bool Landscape
    {
        get
        {
            // A chosen App Store size fixes orientation by its real pixels: width greater than
            // height means landscape, and a square size counts as portrait.
            if (_doc.Ratio.IPhoneAppStoreSize != null && _doc.Ratio.PixelSize is { } px) return px.Item1 > px.Item2;
            return _preferLandscape;
        }
    }

    private UIElement BuildAppStoreSizes()
    {
        var landscape = Landscape;

        var orientation = new Design.DesignSegmented
        {
            Items = new System.Collections.ObjectModel.ObservableCollection<Design.SegmentItem>
            {
                new(Loc.L("세로 방향"), !landscape, () => SetOrientation(false)),
                new(Loc.L("가로 방향"), landscape, () => SetOrientation(true))
            }
        };

        var inches = new Design.FlowPanel { Spacing = 6, LineSpacing = 6 };
        foreach (var device in CanvasRatio.IPhoneAppStoreSizes)
        {
            var d = device;
            // A pill is selected only when the document ratio equals that device's ratio in the
            // current orientation; in landscape its text swaps Width and Height, so W × H shows as
            // H × W.
            inches.Children.Add(new DesignPill(d.Inches,
                _doc.Ratio.Equals(d.Ratio(landscape)),
                $"iPhone {d.Inches} · {(landscape ? d.Height : d.Width)} × {(landscape ? d.Width : d.Height)}",
                () => _doc.SetRatio(d.Ratio(landscape))));
        }

        return Ui.VStack(8,
            Ui.RowLabel(Loc.L("App Store 심사용 iPhone 크기")),
            orientation,
            inches);
    }

    private void SetOrientation(bool landscape)
    {
        // The preference is stored first so Landscape uses it when no size is chosen; the explicit
        // Rebuild covers that case, where the ratio does not change and OnDocChanged would not
        // redraw.
        _preferLandscape = landscape;
        // 이미 크기가 정해져 있으면 방향만 바꾼다 - 크기까지 새로 고르지 않게
        if (_doc.Ratio.IPhoneAppStoreSize is { } size) _doc.SetRatio(size.Ratio(landscape));
        Rebuild();
    }

    // 고정 비율 프리셋 선택 여부
    private bool IsSelected(CanvasRatio presetRatio) => _doc.Ratio.Equals(presetRatio);

    private bool CustomActive => _doc.Ratio.IsCustom;

    private DesignPill MakeCustomPill()
    {
        var customPill = new DesignPill(CustomActive ? Format(_doc.Ratio) : Loc.L("사용자 지정…"), CustomActive, null, () =>
        {
            // Opening from a fixed ratio prefills both fields with its numbers; otherwise the last
            // entries, or 16 and 9 at first, are kept.
            if (_doc.Ratio is FixedRatio f) { _customWidth = Number(f.Width); _customHeight = Number(f.Height); }
            // Anchored at click time because the pill from the previous build may no longer be on
            // screen.
            _customPopover.Popup.PlacementTarget = _customPill;
            _customPopover.Open();
        });
        return customPill;
    }

    /// <summary>
    /// These survive between openings; TryParse writes the raw text back on every edit, so even
    /// unparsable entries reappear next time.
    /// </summary>
    private string _customWidth = "16";
    private string _customHeight = "9";

    private UIElement BuildCustomForm()
    {
        var widthBox = new TextBox { Text = _customWidth, TextAlignment = TextAlignment.Center };
        var heightBox = new TextBox { Text = _customHeight, TextAlignment = TextAlignment.Center };
        widthBox.SetResourceReference(FrameworkElement.StyleProperty, "Zc.Style.TextBox");
        heightBox.SetResourceReference(FrameworkElement.StyleProperty, "Zc.Style.TextBox");
        var message = Ui.Hint(Loc.L("1 ~ 100 사이의 숫자로 가로와 세로 비율을 입력하세요. 예: 16 : 9"));
        var apply = Ui.ActionButton(Loc.L("적용"), () => { }, "Zc.Style.PrimaryButton");
        apply.IsDefault = true;
        apply.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        var cancel = Ui.ActionButton(Loc.L("취소"), _customPopover.Close, "Zc.Style.Button");
        cancel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;

        CanvasRatio? TryParse()
        {
            _customWidth = widthBox.Text;
            _customHeight = heightBox.Text;
            // Both fields must parse before CanvasRatio.Custom builds a ratio; if either fails,
            // null is returned.
            if (Parse(widthBox.Text) is { } w && Parse(heightBox.Text) is { } h)
                return CanvasRatio.Custom(w, h);
            return null;
        }

        void Validate()
        {
            var parsed = TryParse();
            // Apply stays disabled and the message turns red while either field fails to parse;
            // the theme brush is restored by resource reference.
            apply.IsEnabled = parsed != null;
            if (parsed == null)
                message.Foreground = new SolidColorBrush(Color.FromRgb(229, 72, 77));
            else
                message.SetResourceReference(TextBlock.ForegroundProperty, "Zc.Brush.SecondaryInk");
        }

        // Parses again at click time and closes the popover either way; IsDefault lets Enter
        // trigger this.
        apply.Click += (s, e) => { if (TryParse() is { } ratio) _doc.SetRatio(ratio); _customPopover.Close(); };
        widthBox.TextChanged += (s, e) => Validate();
        heightBox.TextChanged += (s, e) => Validate();
        // Runs once up front so the button and message match the prefilled text before any typing.
        Validate();

        var colon = Ui.Text(":", 15, System.Windows.FontWeights.SemiBold, "Zc.Brush.SecondaryInk");
        colon.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
        colon.Margin = new Thickness(0, 0, 0, 4);

        var row = new Grid();
        // The two star columns give both fields equal width, with the auto-sized colon column
        // between them.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var widthField = Field(Loc.L("가로"), widthBox);
        var heightField = Field(Loc.L("세로"), heightBox);
        colon.Margin = new Thickness(8, 0, 8, 4);
        Grid.SetColumn(widthField, 0);
        Grid.SetColumn(colon, 1);
        Grid.SetColumn(heightField, 2);
        row.Children.Add(widthField);
        row.Children.Add(colon);
        row.Children.Add(heightField);

        var actions = Ui.HStack(8, cancel, apply);
        actions.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;

        var panel = Ui.VStack(12,
            Ui.Text(Loc.L("사용자 지정 비율"), 13, System.Windows.FontWeights.Bold, "Zc.Brush.Ink"),
            row,
            message,
            actions);
        panel.Margin = new Thickness(16);
        panel.Width = 218;
        return panel;
    }

    private static UIElement Field(string label, TextBox box) => Ui.VStack(4,
        Ui.Text(label, 11, System.Windows.FontWeights.Normal, "Zc.Brush.SecondaryInk"),
        box);

    /// <summary>
    /// Trims, turns a comma into a dot and parses invariantly: " 16 " gives 16, "1,5" gives 1.5,
    /// "1,000" gives 1, and anything unparsable gives null.
    /// </summary>
    private static double? Parse(string text)
        => double.TryParse(text.Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// G6 keeps at most six significant digits: 16 prints as "16" and 1.7777777 as "1.77778".
    /// </summary>
    private static string Number(double value) => value.ToString("G6", CultureInfo.InvariantCulture);
    /// <summary>
    /// Any ratio that is not a FixedRatio formats as an empty string.
    /// </summary>
    private static string Format(CanvasRatio ratio)
        => ratio is FixedRatio f ? $"{Number(f.Width)}:{Number(f.Height)}" : "";
}
