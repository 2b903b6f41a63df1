/*
 * Builds the inspector panel's controls from an EditorDocument and keeps them in step with it.
 * Rebuild picks the sections from the current tool, the annotation kind and whether something is
 * selected. Every helper that binds a control also adds a callback to _refresh that re-reads the
 * document value into that control. Update compares a signature tuple (tool, kind, has selection,
 * has crop draft) with the one saved at the last build, then either rebuilds everything or just
 * runs the callbacks. The panel listens to document changes only while it is loaded.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BrideZo.App.Design;
using BrideZo.Core;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Panel = System.Windows.Controls.Panel;
using TextBlock = System.Windows.Controls.TextBlock;
using UserControl = System.Windows.Controls.UserControl;

namespace BrideZo.App.Editor;

/// <summary>
/// 속성 패널. 도구나 선택한 항목이 바뀔 때만 다시 짓고, 값은 묶음으로 연결해 그 자리서 고치게 한다.
/// </summary>
public partial class InspectorView
{
    private readonly EditorDocument _doc;
    /// <summary>마지막으로 지은 모양의 지문입니다. 그대로면 다시 짓지 않습니다.</summary>
    private (Tool Tool, AnnotationKind? Kind, bool HasSelection, bool HasCrop)? _signature;

    /// <summary>"모두 복사" 버튼을 누르면 호출됩니다. 버튼은 텍스트 도구일 때만 보입니다.</summary>
    public Action? CopyAllText { get; set; }

    /// <summary>
    /// Each callback re-reads one document value into one live control. The list is emptied at the
    /// start of every Rebuild, so callbacks for discarded controls never run again.
    /// </summary>
    private readonly List<Action> _refresh = new();

    /// <summary>
    /// The panel is built once right away so it has content before it loads. Listening to the
    /// document waits until Loaded.
    /// </summary>
    public InspectorView(EditorDocument doc)
    {
        InitializeComponent();
        _doc = doc;
        Rebuild();

        // Calling Update right after subscribing picks up changes made while the panel was
        // unloaded. Because _signature is already set, this only rebuilds if the panel's shape
        // changed.
        Loaded += (_, _) =>
        {
            _doc.PropertyChanged += OnDocChanged;
            Update();
        };
        Unloaded += (_, _) => _doc.PropertyChanged -= OnDocChanged;
    }

    /// <summary>다시 짓지 않을지 가리는 지문에 들어가는 항목입니다. 그 항목들을 공유합니다.</summary>
    private AnnotationKind? Kind => _doc.SelectedAnnotation?.Kind ?? _doc.Tool.AnnotationKind();

    /// <summary>문서에서 패널 모양을 가를 수 있는 것만 모은 지문입니다.</summary>
    private (Tool Tool, AnnotationKind? Kind, bool HasSelection, bool HasCrop) CurrentSignature() =>
        (_doc.Tool, Kind, _doc.SelectedAnnotation is not null, _doc.CropDraft is not null);

    /// <summary>
    /// Every property change goes through Update, whatever the property name. The signature check
    /// decides how much work is done.
    /// </summary>
    private void OnDocChanged(object? sender, PropertyChangedEventArgs e) => Update();

    private void Update()
    {
        // 도구가 바뀌거나 항목을 새로 고르면 다시 짓고,
        // 색이나 두께만 바뀌면 연결된 값만 다시 읽어 들입니다.
        var now = CurrentSignature();
        // The signature is null only before the first build. For example, a new stroke colour
        // leaves all four parts equal and takes the refresh path. Switching from the rectangle
        // tool to the arrow tool changes Tool and Kind and forces a rebuild.
        if (_signature is not { } before ||
            before.Tool != now.Tool || before.Kind != now.Kind ||
            before.HasSelection != now.HasSelection || before.HasCrop != now.HasCrop)
        {
            Rebuild();
            return;
        }
        // The loop runs over a copy. If a callback leads to a nested Update or Rebuild that clears
        // or refills the list, the loop is not affected.
        foreach (var refresh in _refresh.ToArray()) refresh();
    }

    /// <summary>도구나 선택한 항목이 바뀔 때만 부릅니다. 색이나 두께가 바뀔 때는 부르지 않습니다.</summary>
    private void Rebuild()
    {
        // Clearing must come first, because each section helper called below adds its own
        // callbacks again.
        _refresh.Clear();
        _signature = CurrentSignature();
        var rows = new List<UIElement>();

        // The crop and text-copy tools take priority over any kind. Kind itself prefers the
        // selected annotation's kind over the tool's kind.
        if (_doc.Tool == Tool.Crop)
            rows.Add(CropSection());
        else if (_doc.Tool == Tool.CopyText)
            rows.Add(CopyTextSection());
        else if (Kind is { } kind)
            rows.AddRange(StyleSection(kind));
        else
            rows.Add(new DesignCard
            {
                Content = Ui.Text(Loc.L("도구를 고르거나 캔버스의 항목을 클릭하세요."), 13,
                    weight: FontWeights.Normal, brushKey: "Zc.Brush.SecondaryInk", wrap: true),
            });

        // Order and delete buttons appear only when something is selected. The canvas section is
        // always added last.
        if (_doc.SelectedAnnotation is not null)
            rows.Add(ActionSection());
        rows.Add(CanvasSection());

        var stack = Ui.VStack(14, rows);
        stack.Margin = new Thickness(16);
        // Replacing the scroller's content drops the old controls along with their bindings.
        Scroller.Content = stack;
    }

    /// <summary>항목을 고르지 않아도 늘 보이는 캔버스 설정입니다.</summary>
    private UIElement CanvasSection()
    {
        // 배경을 끄고 비율만 골라도 그 비율대로 마음껏 늘립니다. 색과 두께만 써서 넓힙니다.
        var header = Ui.Text(Loc.L("캔버스"), 14, FontWeights.Bold);
        header.Margin = new Thickness(0, 6, 0, 0);

        // Turning the border on with a zero amount sets a default of 32 × Unit. For example, with
        // Unit 2 the amount becomes 64, so the border is visible at once. Turning it off keeps the
        // stored amount.
        var toggle = new Bound<bool>(() => _doc.Padding.Enabled, on =>
        {
            var padding = _doc.Padding with { Enabled = on };
            if (on && padding.Amount == 0) padding = padding with { Amount = 32 * _doc.Unit };
            _doc.SetPadding(padding);
        });
        _refresh.Add(toggle.Refresh);
        var enable = CheckBox(Loc.L("테두리(여백)"), toggle);

        var color = new Bound<System.Windows.Media.Color>(() => Ui.ToWpf(_doc.Padding.Color),
            c => _doc.SetPadding(_doc.Padding with { Color = Ui.FromWpf(c) }));
        _refresh.Add(color.Refresh);
        // The colour well stays enabled while the border is off, as long as a ratio other than
        // Auto is chosen.
        var well = ColorWell(color, () => _doc.Padding.Enabled || !_doc.Ratio.Equals(CanvasRatio.Auto));

        var amount = BoundFactory.Double(() => _doc.Padding.Amount,
            v => _doc.SetPadding(_doc.Padding with { Amount = v }));
        _refresh.Add(amount.Refresh);
        // The thickness range scales with Unit, for example 0–160 px when Unit is 2. The slider is
        // disabled while the border is off.
        var slider = Slider(Loc.L("두께"), amount, 0, 80 * _doc.Unit, "{0:0} px", () => _doc.Padding.Enabled);

        var separator = new DesignCard
        {
            Content = Ui.VStack(14, Ui.Row(enable, well), slider),
        };
        // The ratio picker is given the document directly and does not register a callback in
        // _refresh.
        return Ui.VStack(10, header, separator, new CanvasRatioPicker(_doc));
    }

    private static UIElement Header(string icon, string title) =>
        Ui.HStack(10, new IconTile { Icon = icon, Size = 34 },
            Ui.Text(title, 16, FontWeights.Bold));

    /// <summary>
    /// Any kind not listed, such as a sticker, falls back to the "smile" icon.
    /// </summary>
    private static string DesignIconName(AnnotationKind kind) => kind switch
    {
        AnnotationKind.Rectangle => "rect",
        AnnotationKind.Ellipse => "ellipse",
        AnnotationKind.Polygon => "polygon",
        AnnotationKind.Arrow => "arrow",
        AnnotationKind.Text => "type",
        AnnotationKind.Blur => "drop",
        _ => "smile",
    };

    private static string TitleFor(AnnotationKind kind) => kind switch
    {
        AnnotationKind.Rectangle => Loc.L("사각형"),
        AnnotationKind.Ellipse => Loc.L("원 / 타원"),
        AnnotationKind.Polygon => Loc.L("다각형"),
        AnnotationKind.Arrow => Loc.L("화살표"),
        AnnotationKind.Text => Loc.L("텍스트"),
        AnnotationKind.Blur => Loc.L("블러"),
        _ => Loc.L("스티커"),
    };

    /// <summary>항목 하나의 설정을 묶은 설계 카드입니다.</summary>
    private static DesignCard Card(params UIElement[] rows) => new()
    {
        Content = Ui.VStack(14, rows),
    };

    /// <summary>외곽선은 어떤 모양에나 둘 수 있어 한 곳에서 만듭니다.</summary>
    private UIElement OutlineRow()
    {
        // The outline colour and width controls are disabled whenever OutlineEnabled is false. The
        // width range is 0.5–10 in style units, which Px shows multiplied by Unit.
        var enable = CheckBox(Loc.L("외곽선"), StyleFlag(s => s.OutlineEnabled,
            (s, on) => s with { OutlineEnabled = on }));
        var color = ColorWell(StyleColor(s => s.OutlineColor, (s, c) => s with { OutlineColor = c }),
            () => _doc.Style.OutlineEnabled);
        return Ui.VStack(14, Ui.Row(enable, color), Px(Loc.L("외곽선 두께"),
            s => s.OutlineWidth, (s, v) => s with { OutlineWidth = v }, 0.5, 10,
            () => _doc.Style.OutlineEnabled));
    }

    /// <summary>글자 상자가 늘어난 양을 다루는 값입니다.</summary>
    private Bound<double> TextExtraBinding(bool width)
    {
        // With no selection this reads as zero. The setter reads the current size again and
        // replaces only one axis, so the other axis is kept.
        SizeD Extra() => _doc.SelectedAnnotation?.TextExtraSize ?? SizeD.Zero;
        var bound = BoundFactory.Double(
            () => width ? Extra().Width : Extra().Height,
            v =>
            {
                var extra = Extra();
                _doc.SetSelectedTextExtra(width ? extra with { Width = v } : extra with { Height = v });
            });
        _refresh.Add(bound.Refresh);
        return bound;
    }

    private UIElement TextBoxSection()
    {
        // Unlike Px, these values are stored as shown, without dividing by Unit. With Unit 2 both
        // sliders run from 0 to 240 px.
        double limit = 120 * _doc.Unit;
        return Card(
            Ui.RowLabel(Loc.L("배경 상자 늘리기")),
            Slider(Loc.L("가로"), TextExtraBinding(true), 0, limit, "{0:0} px"),
            Slider(Loc.L("세로"), TextExtraBinding(false), 0, limit, "{0:0} px"),
            Ui.Hint(Loc.L("상자 가장자리 중앙의 사각 핸들을 끌어도 됩니다. 배경을 켜면 늘어난 모양이 보입니다.")));
    }

    private UIElement CropSection()
    {
        var size = Ui.Text("", 15, FontWeights.SemiBold);
        var rows = new List<UIElement>();
        // The size line exists only while a draft exists. If the draft appears or disappears,
        // HasCrop changes and the whole panel is rebuilt.
        if (_doc.CropDraft is not null)
        {
            void RefreshSize()
            {
                // The sizes are cast to long, which truncates them. A draft 1920.7 wide shows as
                // 1920.
                if (_doc.CropDraft is { } r) size.Text = Loc.L("%lld × %lld px", (long)r.Width, (long)r.Height);
            }
            RefreshSize();
            _refresh.Add(RefreshSize);
            rows.Add(size);
        }
        rows.Add(Ui.Hint(Loc.L("핸들을 끌어 영역을 조절하거나, 영역 밖에서 새로 드래그하세요. 안쪽 드래그는 이동, 더블클릭·Return은 확정, Esc는 취소입니다.")));

        var apply = Ui.ActionButton(Loc.L("적용"), _doc.ApplyCrop, "Zc.Style.PrimaryButton");
        // IsDefault lets the Enter key trigger Apply through WPF's default-button handling.
        apply.IsDefault = true;
        var cancel = Ui.ActionButton(Loc.L("취소"), _doc.CancelCrop, "Zc.Style.Button");
        rows.Add(Pair(apply, cancel));

        var reset = Ui.ActionButton(Loc.L("원본 크기로 되돌리기"), _doc.ResetCrop, "Zc.Style.Button");

        void RefreshReset()
        {
            // Reset stays enabled while a committed crop exists or while the draft differs from
            // the full image rectangle.
            reset.IsEnabled = _doc.State.CropRect is not null || _doc.CropDraft != _doc.State.ImageRect;
        }
        RefreshReset();
        _refresh.Add(RefreshReset);

        rows.Add(reset);
        rows.Add(Ui.Hint(Loc.L("원본 픽셀은 그대로 남아 있어 나중에 다시 넓힐 수 있습니다.")));

        return Ui.VStack(14,
            Header("crop", Loc.L("자르기")),
            new DesignCard { Content = Ui.VStack(14, rows) });
    }

    /// <summary>글자 인식 도구의 설정입니다.</summary>
    private UIElement CopyTextSection()
    {
        // If no CopyAllText handler is set, the click does nothing.
        var copy = Ui.ActionButton(Loc.L("이미지 속 글자 모두 복사"),
            () => CopyAllText?.Invoke(), "Zc.Style.PrimaryButton");
        return Ui.VStack(14,
            Header("scan-text", Loc.L("텍스트 추출")),
            new DesignCard
            {
                Content = Ui.VStack(14,
                    Ui.Hint(Loc.L("글자가 있는 곳을 드래그하면 그 안의 글자를 읽어 클립보드에 복사합니다.")),
                    copy,
                    Ui.Hint(Loc.L("블러·가림으로 가린 글자는 복사되지 않습니다. Windows에 설치된 언어로 글자를 읽습니다. 언어는 설정 > 시간 및 언어에서 추가할 수 있습니다."))),
            });
    }

    /// <summary>선택한 항목의 앞뒤 순서를 바꾸거나 지우는 칸입니다.</summary>
    private UIElement ActionSection()
    {
        // The delete button is built by hand so it can show an icon glyph from the Segoe MDL2
        // Assets font next to its label.
        var delete = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = Ui.HStack(6, new TextBlock
            {
                Text = "\uE74D", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                VerticalAlignment = VerticalAlignment.Center,
            }, new TextBlock { Text = Loc.L("삭제"), VerticalAlignment = VerticalAlignment.Center }),
        };
        // SetResourceReference looks up the style dynamically, so the button follows any later
        // change to that resource.
        delete.SetResourceReference(StyleProperty, "Zc.Style.DestructiveButton");
        delete.Click += (_, _) => _doc.DeleteSelected();

        return Ui.VStack(8,
            Pair(
                Ui.ActionButton(Loc.L("맨 앞으로"), _doc.BringToFront, "Zc.Style.Button"),
                Ui.ActionButton(Loc.L("맨 뒤로"), _doc.SendToBack, "Zc.Style.Button")),
            delete);
    }

    /// <summary>균등 열 두 칸에 반반씩 놓습니다.</summary>
    private static Grid Pair(UIElement left, UIElement right)
    {
        // Two star columns share the width equally. The fixed 8 px column between them is the gap.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    // ---------- 양방향으로 묶인 컨트롤 만들기 ----------

    private Bound<System.Windows.Media.Color> StyleColor(
        Func<ToolStyle, RGBAColor> get, Func<ToolStyle, RGBAColor, ToolStyle> with)
    {
        // The binding converts between the document's RGBAColor and the WPF Color. Each write
        // replaces the whole Style record through the supplied with function.
        var bound = new Bound<System.Windows.Media.Color>(
            () => Ui.ToWpf(get(_doc.Style)),
            c => _doc.Style = with(_doc.Style, Ui.FromWpf(c)));
        _refresh.Add(bound.Refresh);
        return bound;
    }

    private Bound<bool> StyleFlag(Func<ToolStyle, bool> get, Func<ToolStyle, bool, ToolStyle> with)
    {
        var bound = new Bound<bool>(() => get(_doc.Style), on => _doc.Style = with(_doc.Style, on));
        _refresh.Add(bound.Refresh);
        return bound;
    }

    private DesignColorWell ColorWell(Bound<System.Windows.Media.Color> color, Func<bool>? enabled = null)
    {
        var well = new DesignColorWell();
        Ui.Bind(well, DesignColorWell.ColorProperty, color);
        BindEnabled(well, enabled);
        return well;
    }

    /// <summary>주어진 조건에 따라 컨트롤을 켜고 끕니다.</summary>
    private void BindEnabled(UIElement element, Func<bool>? enabled)
    {
        // With no condition no binding is made, and the control keeps its default enabled state.
        if (enabled is null) return;
        // The setter is null because this binding only reads. It is attached in OneWay mode below.
        var bound = new Bound<bool>(enabled, null);
        _refresh.Add(bound.Refresh);
        Ui.Bind(element, UIElement.IsEnabledProperty, bound, BindingMode.OneWay);
    }

    private CheckBox CheckBox(string label, Bound<bool> flag)
    {
        var box = new CheckBox
        {
            Content = Ui.RowLabel(label), VerticalAlignment = VerticalAlignment.Center,
        };
        box.SetResourceReference(StyleProperty, "Zc.Style.CheckBox");
        Ui.Bind(box, ToggleButton.IsCheckedProperty, flag);
        return box;
    }

    private UIElement ColorRow(string label, Func<ToolStyle, RGBAColor> get,
        Func<ToolStyle, RGBAColor, ToolStyle> with) =>
        Ui.Row(Ui.RowLabel(label), ColorWell(StyleColor(get, with)));

    private UIElement FillRow(string label) => Ui.Row(
        CheckBox(label, StyleFlag(s => s.FillEnabled, (s, on) => s with { FillEnabled = on })),
        ColorWell(StyleColor(s => s.FillColor, (s, c) => s with { FillColor = c }),
            () => _doc.Style.FillEnabled));

    private DesignSlider Slider(string label, Bound<double> value,
        double min, double max, string format, Func<bool>? enabled = null)
    {
        var slider = new DesignSlider { Label = label, Minimum = min, Maximum = max, ValueFormat = format };
        Ui.Bind(slider, DesignSlider.ValueProperty, value);
        BindEnabled(slider, enabled);
        return slider;
    }

    /// <summary>화살표의 모양입니다.</summary>
    private UIElement ArrowShapeRow()
    {
        (string Label, double Bend)[] presets =
        {
            (Loc.L("직선"), 0),
            (Loc.L("왼쪽 곡선"), -0.3),
            (Loc.L("오른쪽 곡선"), 0.3),
        };
        // A preset counts as selected when ArrowBend is within 0.01 of its value. For example,
        // 0.305 selects the right curve, and 0.5 selects no preset.
        var preset = Segmented(() => presets.Select(p => new SegmentItem(
            p.Label, Math.Abs(_doc.Style.ArrowBend - p.Bend) < 0.01,
            () => _doc.Style = _doc.Style with { ArrowBend = p.Bend })).ToList());

        const double limit = Annotation.ArrowBendLimit;
        // The slider shows the bend as a percentage of 1.2. A slider value of 25 stores 0.3, which
        // matches the right-curve preset, and the full range -100…100 maps to -1.2…1.2.
        var bend = BoundFactory.Double(() => _doc.Style.ArrowBend / limit * 100,
            v => _doc.Style = _doc.Style with { ArrowBend = v / 100 * limit });
        _refresh.Add(bend.Refresh);

        return Ui.VStack(12, Ui.RowLabel(Loc.L("모양")), preset,
            Slider(Loc.L("휘어짐"), bend, -100, 100, "{0:0}%"));
    }

    private UIElement OpacitySlider()
    {
        // Opacity is stored as 0–1 and shown as a percentage. The 10 minimum means opacity cannot
        // go below 0.1.
        var opacity = BoundFactory.Double(() => _doc.Style.Opacity * 100,
            v => _doc.Style = _doc.Style with { Opacity = v / 100 });
        _refresh.Add(opacity.Refresh);
        return Slider(Loc.L("불투명도"), opacity, 10, 100, "{0:0}%");
    }

    /// <summary>화면에는 px로 보여주고, 저장할 때는 단위로 나눠 스타일 값으로 되돌립니다.</summary>
    private UIElement Px(string label, Func<ToolStyle, double> get, Func<ToolStyle, double, ToolStyle> with,
        double min, double max, Func<bool>? enabled = null)
    {
        // Unit is read once, when the panel is built. For example, with Unit 2 a LineWidth of 3
        // shows as 6 px, and moving the slider to 10 stores 5.
        double unit = _doc.Unit;
        var bound = BoundFactory.Double(() => get(_doc.Style) * unit,
            v => _doc.Style = with(_doc.Style, v / unit));
        _refresh.Add(bound.Refresh);
        return Slider(label, bound, min * unit, max * unit, "{0:0} px", enabled);
    }

    /// <summary>
    /// Builds a segmented control whose items come from make. The callback runs make again on every
    /// refresh but only replaces the items when the selection pattern changes.
    /// </summary>
    private DesignSegmented Segmented(Func<List<SegmentItem>> make)
    {
        var control = new DesignSegmented();
        // 항목을 다시 만들면 컨트롤도 다시 그려 눌린 곳이 움직이지 않습니다. 바뀔 때만 바꿉니다.
        string? shown = null;
        void Refresh()
        {
            var items = make();
            // The pattern holds only the selected flags, for example "0,1,0". A change in labels
            // alone does not replace the items.
            string signature = string.Join(",", items.Select(item => item.IsSelected ? "1" : "0"));
            if (signature == shown) return;
            shown = signature;
            control.Items = new System.Collections.ObjectModel.ObservableCollection<SegmentItem>(items);
        }
        Refresh();
        _refresh.Add(Refresh);
        return control;
    }

    /// <summary>항목 종류에 따라 머리글과 설정 카드를 차례로 내놓습니다.</summary>
    private IEnumerable<UIElement> StyleSection(AnnotationKind kind)
    {
        yield return Header(DesignIconName(kind), TitleFor(kind));

        switch (kind)
        {
            case AnnotationKind.Rectangle:
                yield return Card(
                    ColorRow(Loc.L("선 색"), s => s.StrokeColor, (s, c) => s with { StrokeColor = c }),
                    FillRow(Loc.L("채우기")),
                    Px(Loc.L("선 두께"), s => s.LineWidth, (s, v) => s with { LineWidth = v }, 0, 20),
                    Px(Loc.L("모서리 둥글기"), s => s.CornerRadius, (s, v) => s with { CornerRadius = v }, 0, 60),
                    OpacitySlider());
                break;

            case AnnotationKind.Ellipse:
            case AnnotationKind.Polygon:
                yield return Card(
                    FillRow(Loc.L("채우기")),
                    ColorRow(Loc.L("테두리 색"), s => s.StrokeColor, (s, c) => s with { StrokeColor = c }),
                    Px(Loc.L("테두리 두께"), s => s.LineWidth, (s, v) => s with { LineWidth = v }, 0, 20),
                    OpacitySlider());
                // The drawing hint appears only while the polygon tool is in use with nothing
                // selected.
                if (kind == AnnotationKind.Polygon && _doc.SelectedAnnotation is null)
                    yield return Ui.Hint(Loc.L("클릭으로 꼭짓점을 찍고, 시작점 클릭·더블클릭·Return으로 완성합니다. Delete: 마지막 점 취소, Esc: 그리기 취소."));
                break;

            case AnnotationKind.Arrow:
                yield return Card(
                    ColorRow(Loc.L("색"), s => s.StrokeColor, (s, c) => s with { StrokeColor = c }),
                    OutlineRow(),
                    Px(Loc.L("두께"), s => s.LineWidth, (s, v) => s with { LineWidth = v }, 1, 20));
                yield return Card(ArrowShapeRow(), OpacitySlider());
                break;

            case AnnotationKind.Text:
                yield return Card(
                    ColorRow(Loc.L("글자 색"), s => s.StrokeColor, (s, c) => s with { StrokeColor = c }),
                    OutlineRow(),
                    Px(Loc.L("글자 크기"), s => s.FontSize, (s, v) => s with { FontSize = v }, 8, 120),
                    CheckBox(Loc.L("굵게"), StyleFlag(s => s.Bold, (s, on) => s with { Bold = on })),
                    FillRow(Loc.L("배경")),
                    OpacitySlider());
                // The text-box sizing card needs a selected text item, because TextExtraBinding
                // edits the selection. The text tool alone does not show it.
                if (_doc.SelectedAnnotation is { Kind: AnnotationKind.Text })
                    yield return TextBoxSection();
                break;

            case AnnotationKind.Sticker:
                yield return Card(
                    Ui.Hint(Loc.L("모서리 핸들: 크기 조절 · 위쪽 원: 회전 (Shift: 15° 단위)")),
                    OpacitySlider());
                break;

            case AnnotationKind.Blur:
                yield return Card(
                    Segmented(() => new List<SegmentItem>
                    {
                        new(Loc.L("가우시안"), _doc.Style.BlurStyle == BlurStyle.Gaussian,
                            () => _doc.Style = _doc.Style with { BlurStyle = BlurStyle.Gaussian }),
                        new(Loc.L("모자이크"), _doc.Style.BlurStyle == BlurStyle.Pixelate,
                            () => _doc.Style = _doc.Style with { BlurStyle = BlurStyle.Pixelate }),
                    }),
                    Px(Loc.L("강도"), s => s.BlurAmount, (s, v) => s with { BlurAmount = v }, 2, 60),
                    Px(Loc.L("모서리 둥글기"), s => s.CornerRadius, (s, v) => s with { CornerRadius = v }, 0, 200),
                    Ui.Hint(Loc.L("원본 이미지를 흐립니다. 위에 얹은 도형·스티커는 흐려지지 않습니다.")));
                break;
        }
    }
}
