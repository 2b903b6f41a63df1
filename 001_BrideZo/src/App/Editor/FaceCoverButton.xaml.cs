/*
 * Adds a toolbar button that opens a menu of ways to cover detected faces, and passes the chosen
 * FaceCover to the callback given by the owner. A pulsing badge stays on the button until the
 * shared FaceCoverTipDismissed setting is set, and OnSettingsChanged keeps the badge in step with
 * it. Soon after loading, a one-time popover opens with a short bubble. Clicking the bubble, or
 * the menu's how-to item, sets _showGuide and reopens the same popover so it shows the full guide.
 * The guide's dismiss button writes the setting, which hides the badge and stops the automatic
 * tip.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BrideZo.App.Design;
using BrideZo.Core;

namespace BrideZo.App.Editor;

/// <summary>툴바의 "얼굴 가리기" 버튼.</summary>
public partial class FaceCoverButton : UserControl
{
    readonly CaptureSettings _settings = CaptureSettings.Shared;
    readonly System.Action<FaceCover> _onCover;

    readonly ToolButton _button;
    readonly Grid _badge;
    readonly Popover _tip;
    readonly Popover _stickers;
    bool _showGuide;

    /// <summary>
    /// The owner receives every cover choice through onCover. The control never applies a cover
    /// itself.
    /// </summary>
    public FaceCoverButton(System.Action<FaceCover> onCover)
    {
        InitializeComponent();
        _onCover = onCover;

        _button = new ToolButton("smile-dashed", false, Loc.L("얼굴 자동 감지 후 가리기"));
        _button.Click += ShowMenu;

        _badge = BuildBadge();
        _badge.Visibility = _settings.FaceCoverTipDismissed ? Visibility.Collapsed : Visibility.Visible;
        Root.Children.Add(_button);
        Root.Children.Add(_badge);

        // The factory picks its content from _showGuide, so callers set the flag before calling
        // Open.
        _tip = new Popover(this, () => _showGuide ? BuildGuide() : BuildBubble());
        // The lambda runs only after a sticker is picked, so _stickers is already assigned when it
        // is used. The picker closes before the cover is reported.
        _stickers = new Popover(this, () => new StickerPickerView(StickerLibrary.Shared, source =>
        {
            _stickers.Close();
            _onCover(new FaceCover.Sticker(source));
        }));

        Loaded += OnLoaded;
        // CaptureSettings.Shared is shared and outlives this control, so the handler is detached
        // when the control unloads.
        Unloaded += (_, _) => _settings.PropertyChanged -= OnSettingsChanged;
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing the handler before adding it stops a repeated Loaded event from subscribing
        // twice.
        _settings.PropertyChanged -= OnSettingsChanged;
        _settings.PropertyChanged += OnSettingsChanged;

        // 버튼을 처음 만나는 사용자에게 동선을 한 번 알려 준다. 잠시 뒤에 열어
        // 툴바가 자리잡은 뒤 팁이 뜨도록 한다.
        if (_settings.FaceCoverTipDismissed) return;
        // This is a one-shot delay: the Tick handler stops the timer before it does anything else.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(900),
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Conditions are checked again because during the 900 ms the tip may have opened, been
            // dismissed, or the control may have been hidden.
            if (_tip.IsOpen || _settings.FaceCoverTipDismissed || !IsVisible) return;
            // The tip is skipped unless the hosting window is active, for example when another
            // window has focus.
            if (!(Window.GetWindow(this)?.IsActive ?? false)) return;
            // The automatic tip always starts with the short bubble, not the guide.
            _showGuide = false;
            _tip.Open();
        };
        timer.Start();
    }

    void OnSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other settings changes are ignored.
        if (e.PropertyName != nameof(CaptureSettings.FaceCoverTipDismissed)) return;
        _badge.Visibility = _settings.FaceCoverTipDismissed ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>팝오버가 마우스 캡처를 쥔 상태로 무거운 작업(감지·팝업 생성)에 들
    /// 어가면 주 창 입력까지 막히므로, 팝오버를 닫은 다음 프레임으로 미룬다.</summary>
    void Later(System.Action action) => Dispatcher.BeginInvoke(action);

    /// <summary>
    /// A new menu is built on each click. Cover choices call _onCover at once, while items that
    /// open a popover go through Later.
    /// </summary>
    void ShowMenu()
    {
        var menu = new ContextMenu
        {
            PlacementTarget = _button,
            Placement = PlacementMode.Bottom,
        };
        menu.Items.Add(Item(Loc.L("얼굴을 채운 타원으로 가리기"), () => _onCover(FaceCover.FilledEllipse)));
        menu.Items.Add(Item(Loc.L("얼굴 블러"), () => _onCover(new FaceCover.Blur(BlurStyle.Gaussian))));
        menu.Items.Add(Item(Loc.L("얼굴 모자이크"), () => _onCover(new FaceCover.Blur(BlurStyle.Pixelate))));
        menu.Items.Add(new Separator());
        // The emoji pool is turned into a new list of sticker sources on each click.
        menu.Items.Add(Item(Loc.L("랜덤 스티커로 가리기"),
            () => _onCover(new FaceCover.RandomStickers(
                EmojiCatalog.RandomFacePool.Select(StickerSource.Emoji).ToList()))));
        menu.Items.Add(Item(Loc.L("스티커로 가리기…"),
            () => Later(() => _stickers.Open())));
        menu.Items.Add(new Separator());
        // Closing before opening makes the popover come back with the guide, even if the bubble
        // was already open.
        menu.Items.Add(Item(Loc.L("사용법 보기…"), () => Later(() =>
        {
            _showGuide = true;
            _tip.Close();
            _tip.Open();
        })));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Wraps an action as a menu item that runs it on Click.
    /// </summary>
    static MenuItem Item(string header, System.Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    // ── 버튼 위 알림 점 ─────────────────────────────────────────────

    /// <summary>버튼 위로 튀어나오지 않도록 오른쪽 위 모서리에 인디고 점을 단다.</summary>
    static Grid BuildBadge()
    {
        // The ring is the expanding halo behind the dot. Centring the transform origin makes it
        // grow outward from the middle.
        var ring = new System.Windows.Shapes.Ellipse
        {
            Width = 9,
            Height = 9,
            StrokeThickness = 2,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1),
            Stroke = new SolidColorBrush(Color.FromArgb(0x8C, 0x4F, 0x46, 0xE5)),
        };
        // The dot is added after the ring, so it is drawn on top of the ring.
        var dot = new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, StrokeThickness = 1.5 };
        dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Zc.Brush.Brand");
        dot.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Zc.Brush.Group");

        // The badge sits 3 px in from the button's top-right corner. It ignores hit testing, so
        // clicks on it still reach the button.
        var badge = new Grid
        {
            Width = 9,
            Height = 9,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 3, 0),
            IsHitTestVisible = false,
        };
        badge.Children.Add(ring);
        badge.Children.Add(dot);

        // In every 1300 ms cycle the ring grows from 9 px to 9 × 2.4 = 21.6 px while fading from
        // full opacity to none, and the cycle repeats forever.
        var duration = new Duration(TimeSpan.FromMilliseconds(1300));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var grow = new System.Windows.Media.Animation.DoubleAnimation(1, 2.4, duration)
        {
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            EasingFunction = ease,
        };
        // The Y axis gets its own copy of the X animation, so both axes scale equally.
        var growY = grow.Clone();
        var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, duration)
        {
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            EasingFunction = ease,
        };
        var transform = (ScaleTransform)ring.RenderTransform;
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, growY);
        ring.BeginAnimation(OpacityProperty, fade);

        return badge;
    }

    // ── 안내 말풍선 / 사용법 ────────────────────────────────────────

    UIElement BuildBubble()
    {
        var sparkle = new System.Windows.Controls.Image
        {
            Source = StickerThumbs.Emoji("✨"),
            Width = 16,
            Height = 16,
        };
        RenderOptions.SetBitmapScalingMode(sparkle, BitmapScalingMode.HighQuality);
        var header = Ui.HStack(6,
            sparkle,
            Ui.Text(Loc.L("얼굴 자동 가리기"), 13, FontWeights.Bold, "Zc.Brush.Ink"));

        var body = Ui.VStack(4, header,
            Ui.Hint(Loc.L("사진 속 얼굴을 한 번에 가려 보세요. 눌러서 사용법 보기")));
        // A transparent background, unlike a null one, makes the whole box respond to clicks, not
        // only the text.
        var box = new Border
        {
            Width = 254,
            Padding = new Thickness(12),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = body,
        };
        // The flag is set right away, but the close and reopen wait until after the click has
        // finished.
        box.MouseLeftButtonUp += (_, _) =>
        {
            _showGuide = true;
            Later(() =>
            {
                _tip.Close();
                _tip.Open();
            });
        };
        return box;
    }

    UIElement BuildGuide()
    {
        var icon = new DesignIcon { Name = "smile-dashed", Size = 20 };
        icon.SetResourceReference(DesignIcon.ForegroundProperty, "Zc.Brush.Indigo");
        var header = Ui.HStack(8, icon,
            Ui.Text(Loc.L("얼굴 자동 가리기 사용법"), 14, FontWeights.Bold, "Zc.Brush.Ink"));

        var steps = Ui.VStack(9,
            Step(1, Loc.L("툴바에서 얼굴 가리기 버튼(점선 웃는 얼굴)을 누릅니다.")),
            Step(2, Loc.L("가리는 방법을 고릅니다: 채운 타원, 블러, 모자이크, 랜덤 스티커, 내가 고른 스티커.")),
            Step(3, Loc.L("사진 속 얼굴을 자동으로 찾아 한 번에 가립니다. 마음에 안 들면 Ctrl+Z로 한 번에 되돌릴 수 있습니다.")),
            Step(4, Loc.L("스티커는 선택해서 옮기거나 크기를 바꿀 수 있습니다. 놓친 얼굴은 도형·블러 도구로 직접 가려 주세요.")));

        // Setting the flag hides the badge through OnSettingsChanged, and it also stops OnLoaded
        // from opening the tip again.
        var dismiss = Ui.ActionButton(Loc.L("다시 보지 않기"),
            () =>
            {
                _settings.FaceCoverTipDismissed = true;
                _tip.Close();
            }, "Zc.Style.Button");
        dismiss.HorizontalAlignment = HorizontalAlignment.Left;
        // Close only hides the guide, so the badge and the automatic tip still come back later.
        var close = Ui.ActionButton(Loc.L("닫기"), _tip.Close, "Zc.Style.PrimaryButton");
        close.HorizontalAlignment = HorizontalAlignment.Right;
        var row = Ui.Row(dismiss, close);

        var panel = Ui.VStack(12, header, steps, row);
        panel.Margin = new Thickness(16);
        // The panel is 320 px wide, and each step row needs 18 + 9 + 285 = 312 px, so the rows fit
        // inside it.
        panel.Width = 320;
        return panel;
    }

    static UIElement Step(int number, string text)
    {
        // A corner radius of half the 18 px size makes the number badge a circle.
        var badge = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = number.ToString(),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        badge.SetResourceReference(Border.BackgroundProperty, "Zc.Brush.Brand");
        var label = Ui.Text(text, 12.5, FontWeights.Normal, "Zc.Brush.Ink", true);
        label.Margin = new Thickness(9, 0, 0, 0);
        label.Width = 285;

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(badge);
        row.Children.Add(label);
        return row;
    }
}
