/*
 * Gives the editor's custom buttons shared hover tracking and a press-then-release click, with
 * each subclass redrawing itself in Refresh using theme brushes. The base class calls Refresh on
 * every hover change, and each subclass calls it once at the end of its constructor, after its own
 * fields exist. Popover is separate: it builds its content anew on every Open, wraps it in a
 * shadowed card and places it centred under its anchor. Toggle and a close timestamp work together
 * so that clicking the anchor to dismiss the popup does not reopen it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BrideZo.App.Design;

namespace BrideZo.App.Editor;

/// <summary>
/// The actual design/primitives.jsx components, rendered natively at their exact geometry.
/// </summary>

/// <summary>A border that tracks hover and raises <see cref="Click"/> when a press is released over it.</summary>
internal abstract class ClickableBorder : Border
{
    protected ClickableBorder()
    {
        // A transparent brush, unlike a null one, makes the whole rectangle hit-testable, so hover
        // and clicks register over its empty areas.
        Background = Brushes.Transparent;
        SnapsToDevicePixels = true;
        // The hover flag is set before Refresh runs, so the subclass redraws for the new state.
        MouseEnter += (_, _) => { Hovering = true; Refresh(); };
        MouseLeave += (_, _) => { Hovering = false; Refresh(); };
        MouseLeftButtonDown += (_, e) =>
        {
            // Capturing the mouse sends the release here even if the pointer has left, and marking
            // the press handled keeps parent controls from also reacting.
            CaptureMouse();
            e.Handled = true;
        };
        MouseLeftButtonUp += (_, e) =>
        {
            // A release counts only if the press began here and the pointer is still over the
            // control, so pressing and dragging off cancels the click.
            if (!IsMouseCaptured) return;
            ReleaseMouseCapture();
            if (IsMouseOver) Click?.Invoke();
            e.Handled = true;
        };
    }

    public event Action? Click;

    protected bool Hovering { get; private set; }

    /// <summary>
    /// The base constructor never calls Refresh, so a subclass can rely on its own fields being set
    /// before the first call.
    /// </summary>
    protected abstract void Refresh();
}

/// <summary>A pill segment (primitives.jsx <c>Pill</c>): height 26, radius 13; the selected segment
/// takes the brand tint. Container geometry (the 3px padding) is the caller's.</summary>
internal sealed class DesignPill : ClickableBorder
{
    private readonly TextBlock _text;
    /// <summary>
    /// Fixed at construction; the pill has no setter, so after that only hover changes its look.
    /// </summary>
    private bool _selected;

    public DesignPill(string title, bool selected, string? help = null, Action? click = null)
    {
        _selected = selected;
        Height = 26;
        CornerRadius = new CornerRadius(13);
        Cursor = Cursors.Hand;
        _text = new TextBlock
        {
            Text = title,
            FontSize = 12,
            Margin = new Thickness(11, 0, 11, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Child = _text;
        if (!string.IsNullOrEmpty(help)) ToolTip = help;
        if (click is not null) Click += click;
        Refresh();
    }

    protected override void Refresh()
    {
        // A selected pill ignores hover entirely; an unselected one switches between the Track and
        // Group brushes as the pointer enters and leaves.
        _text.FontWeight = _selected ? FontWeights.SemiBold : FontWeights.Medium;
        if (_selected)
        {
            _text.Foreground = Brushes.White;
            // WithResource returns the pill, whose return value is ignored here; it is called for
            // the resource reference it sets.
            this.WithResource(BackgroundProperty, "Zc.Brush.Brand");
        }
        else
        {
            _text.SetResourceReference(TextBlock.ForegroundProperty, "Zc.Brush.Ink");
            this.WithResource(BackgroundProperty, Hovering ? "Zc.Brush.Track" : "Zc.Brush.Group");
        }
    }
}

/// <summary>A 38×36 tool shell (video_toolbar.jsx): 9px corner radius, an 8% icon-ink hover fill, the
/// selected shell carrying the brand tint with a white icon plus a drop shadow.</summary>
internal sealed class ToolButton : ClickableBorder
{
    /// <summary>
    /// Public so layout code can size rows or gaps to the same fixed shell.
    /// </summary>
    public const double ButtonWidth = 38, ButtonHeight = 36;

    private readonly DesignIcon _icon;
    private readonly Border _hover;
    private bool _selected;

    public ToolButton(string icon, bool selected, string help)
    {
        _selected = selected;
        Width = ButtonWidth;
        Height = ButtonHeight;
        CornerRadius = new CornerRadius(9);
        ToolTip = help;

        // Hover overlay: the icon ink, faded in to 8% on hover.
        _hover = new Border { CornerRadius = new CornerRadius(9), Opacity = 0, IsHitTestVisible = false };
        _hover.SetResourceReference(BackgroundProperty, "Zc.Brush.IconInk");
        _icon = new DesignIcon { Name = icon, Size = 20, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        var content = new Grid();
        // The overlay is added before the icon so it draws beneath it and tints only the shell
        // background.
        content.Children.Add(_hover);
        content.Children.Add(_icon);
        Child = content;
        Refresh();
    }

    public bool Selected
    {
        get => _selected;
        // An unchanged value returns early, skipping a Refresh that would build a new shadow
        // effect.
        set { if (_selected == value) return; _selected = value; Refresh(); }
    }

    /// <summary>
    /// Updates only the tooltip text; selection and look are untouched.
    /// </summary>
    public void SetHelp(string help) => ToolTip = help;

    protected override void Refresh()
    {
        // Selected wins over hover: the overlay is forced to zero so the brand fill is not tinted.
        if (_selected)
        {
            // .selected{background:var(--brand);box-shadow:0 2px 6px rgba(79,70,229,0.35)}
            this.WithResource(BackgroundProperty, "Zc.Brush.Brand");
            _icon.Foreground = Brushes.White;
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromArgb(89, 79, 70, 229), // rgba(79,70,229,0.35)
                BlurRadius = 6,
                ShadowDepth = 2,
                Direction = 270,
                Opacity = 1,
            };
            _hover.Opacity = 0;
        }
        else
        {
            // A local transparent value replaces the brand resource reference from the selected
            // branch while keeping the shell hit-testable.
            Background = Brushes.Transparent;
            _icon.SetResourceReference(DesignIcon.ForegroundProperty, "Zc.Brush.IconInk");
            Effect = null;
            // Hovering shows the icon-ink overlay at 0.08 opacity; leaving sets it back to fully
            // clear.
            _hover.Opacity = Hovering ? 0.08 : 0;
        }
    }
}

/// <summary>A 44×40 neutral utility button: 11px corner radius, subtle shadow.</summary>
internal sealed class IconButton : ClickableBorder
{
    public IconButton(string icon, string help)
    {
        Width = 44;
        Height = 40;
        CornerRadius = new CornerRadius(11);
        // Without a border thickness, the brush that Refresh swaps on hover would not be visible.
        BorderThickness = new Thickness(1);
        ToolTip = help;
        this.WithResource(BackgroundProperty, "Zc.Brush.ButtonFill");
        Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = Colors.Black, Opacity = 0.06, BlurRadius = 2, ShadowDepth = 1, Direction = 270,
        };
        var content = new DesignIcon
        {
            Name = icon, Size = 20,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        content.SetResourceReference(DesignIcon.ForegroundProperty, "Zc.Brush.IconInk");
        Child = content;
        Refresh();
    }

    /// <summary>
    /// Hover changes only the border brush; fill, shadow and icon stay as built.
    /// </summary>
    protected override void Refresh() =>
        this.WithResource(BorderBrushProperty, Hovering ? "Zc.Brush.ControlBorder" : "Zc.Brush.Line");
}

/// <summary>An anchored popover (primitives.jsx <c>.pop</c>): 10px radius, 10px shadow, the themed
/// window-background surface, centred under its anchor.</summary>
internal sealed class Popover
{
    /// <summary>
    /// Called on every Open, so each opening shows freshly built content rather than a reused tree.
    /// </summary>
    private readonly Func<UIElement> _build;

    public Popup Popup { get; }
    public bool IsOpen => Popup.IsOpen;

    public Popover(UIElement target, Func<UIElement> build)
    {
        _build = build;
        // StaysOpen false closes on a click outside, and AllowsTransparency lets the rounded
        // corners and shadow show over the window. The placement centres horizontally: a 200-wide
        // popup under a 44-wide anchor gets x = (44 - 200) / 2 = -78, with its top at the anchor's
        // bottom edge.
        Popup = new Popup
        {
            PlacementTarget = target,
            Placement = PlacementMode.Custom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            CustomPopupPlacementCallback = (popupSize, targetSize, _) =>
                new[] { new CustomPopupPlacement(
                    new Point((targetSize.Width - popupSize.Width) / 2, targetSize.Height),
                    PopupPrimaryAxis.Horizontal) },
        };
        // The close time is recorded for every close, including outside-click ones, for Toggle to
        // compare against.
        Popup.Closed += (_, _) => _closedAt = DateTime.UtcNow;
    }

    public void Open()
    {
        // Opening an already open popup is a no-op, so the builder is not run twice.
        if (Popup.IsOpen) return;
        // Margin leaves room for the 10px shadow around the chrome card.
        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(10),
            Child = _build(),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black, Opacity = 0.25, BlurRadius = 12, ShadowDepth = 3, Direction = 270,
            },
        };
        card.SetResourceReference(Border.BackgroundProperty, "Zc.Brush.WindowBackground");
        card.SetResourceReference(Border.BorderBrushProperty, "Zc.Brush.CardBorder");
        // A new card replaces any previous child, so the content never keeps state from an earlier
        // opening.
        Popup.Child = card;
        Popup.IsOpen = true;
    }

    public void Toggle()
    {
        if (Popup.IsOpen) { Popup.IsOpen = false; return; }
        // A toggle re-clicking its own anchor lands here after the outside-click close already ran; don't
        // immediately reopen.
        if ((DateTime.UtcNow - _closedAt).TotalMilliseconds < 250) return;
        // An outside click on the anchor closes the popup first, and the anchor's own click then
        // arrives within 250 ms, so the popup stays closed instead of flickering back open.
        Open();
    }

    public void Close() => Popup.IsOpen = false;
    /// <summary>
    /// MinValue makes the elapsed time huge, so the first Toggle always opens.
    /// </summary>
    private DateTime _closedAt = DateTime.MinValue;
}
