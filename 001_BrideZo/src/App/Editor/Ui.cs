/*
 * Converts colours between unit-range RGBAColor channels and WPF bytes, and builds the small
 * themed pieces the editor panels are made of. Text and buttons take their brushes and styles by
 * resource reference, so a theme change recolours them without rebuilding. Stacks and rows only
 * place children and set margins or alignment. Bind attaches a control property to the Value
 * property of a source object, which is the shape Bound<T> exposes. ToWpf also copies a Skia
 * bitmap into a WPF image.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using BrideZo.Core;
using SkiaSharp;

namespace BrideZo.App.Editor;

/// <summary>Shared UI primitives — tokenized, token-bound, dark-mode aware.</summary>
internal static class Ui
{
    /// <summary>
    /// Each channel passes through Byte, so a 0.5 alpha becomes 128 and out-of-range doubles are
    /// clamped rather than wrapped.
    /// </summary>
    public static Color ToWpf(RGBAColor c) =>
        Color.FromArgb(Byte(c.A), Byte(c.R), Byte(c.G), Byte(c.B));

    /// <summary>
    /// Division by 255 makes a byte round-trip exact: 128 becomes about 0.50196, and Byte turns
    /// that back into 128.
    /// </summary>
    public static RGBAColor FromWpf(Color c) =>
        new(c.R / 255.0, c.G / 255.0, c.B / 255.0, c.A / 255.0);

    /// <summary>
    /// Rounding happens before the clamp, so 1.2 gives 306 and is cut to 255, while -0.1 gives 0;
    /// Math.Round's default to-even mode turns 127.5 into 128.
    /// </summary>
    private static byte Byte(double v) => (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);

    /// <summary>A frozen WPF copy of a Bgra8888/Premul bitmap, at one pixel per DIP.</summary>
    public static BitmapSource ToWpf(SKBitmap bitmap)
    {
        var image = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Pbgra32, null,
            bitmap.GetPixels(), bitmap.ByteCount, bitmap.RowBytes);
        image.Freeze();
        return image;
    }

    // ---- tokenized label chrome ----------------------------------------------------

    /// <summary>Binds a property to a theme token (not a frozen value).</summary>
    public static T WithResource<T>(this T element, DependencyProperty property, string key) where T : FrameworkElement
    {
        // A resource reference keeps following the key, unlike a copied value, and returning the
        // element lets the helpers chain it inside an object initializer.
        element.SetResourceReference(property, key);
        return element;
    }

    /// <summary>
    /// A null weight falls back to Normal, and wrapping stays off unless asked, so long labels run
    /// past their slot rather than growing taller.
    /// </summary>
    public static TextBlock Text(string text, double size = 13, FontWeight? weight = null,
        string brushKey = "Zc.Brush.Ink", bool wrap = false) =>
        new TextBlock
        {
            Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        }.WithResource(TextBlock.ForegroundProperty, brushKey);

    public static TextBlock RowLabel(string text) =>
        Text(text, 13, FontWeights.Medium, brushKey: "Zc.Brush.Ink");

    /// <summary>A non-ellipsized helper line with readable contrast.</summary>
    public static TextBlock Hint(string text) =>
        Text(text, 12, FontWeights.Normal, brushKey: "Zc.Brush.SecondaryInk", wrap: true);

    // ---- layout helpers ------------------------------------------------------------

    public static StackPanel VStack(double spacing, params UIElement[] children) =>
        VStack(spacing, children.AsEnumerable());

    /// <summary>
    /// Spacing becomes the top margin of every child after the first, and the other three margin
    /// sides are kept; with spacing 8 and three children there are two 8px gaps and no leading gap.
    /// A child's own top margin is replaced, not added to, and a non-FrameworkElement child gets no
    /// gap.
    /// </summary>
    public static StackPanel VStack(double spacing, IEnumerable<UIElement> children)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical };
        var first = true;
        foreach (var child in children)
        {
            if (!first && child is FrameworkElement fe)
                fe.Margin = new Thickness(fe.Margin.Left, spacing, fe.Margin.Right, fe.Margin.Bottom);
            panel.Children.Add(child);
            first = false;
        }
        return panel;
    }

    /// <summary>
    /// Same pattern as VStack but on the left margin, so with spacing 6 each child after the first
    /// starts 6px after the previous one.
    /// </summary>
    public static StackPanel HStack(double spacing, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var first = true;
        foreach (var child in children)
        {
            if (!first && child is FrameworkElement fe)
                fe.Margin = new Thickness(spacing, fe.Margin.Top, fe.Margin.Right, fe.Margin.Bottom);
            panel.Children.Add(child);
            first = false;
        }
        return panel;
    }

    /// <summary>Two-column row: label on the left growing, control on the right content-sized.
    /// The control never duplicates the row label.</summary>
    public static Grid Row(UIElement left, UIElement right)
    {
        // The star column takes all width the auto column leaves, so the label absorbs resizing
        // while the control keeps its natural width.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (left is FrameworkElement l) l.VerticalAlignment = VerticalAlignment.Center;
        if (right is FrameworkElement r)
        {
            r.VerticalAlignment = VerticalAlignment.Center;
            r.HorizontalAlignment = HorizontalAlignment.Right;
        }
        // Grid.SetColumn is an attached property on any UIElement, so placement works even when
        // neither alignment branch above applied.
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    // ---- bindings ------------------------------------------------------------------

    public static void Bind(DependencyObject target, DependencyProperty property, object source,
        BindingMode mode = BindingMode.TwoWay) =>
        BindingOperations.SetBinding(target, property, new Binding("Value")
        {
            Source = source, Mode = mode, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
        });

    /// <summary>An ordinary action button (state-of-record modes use pills instead).</summary>
    public static Button ActionButton(string title, Action action, string styleKey = "Zc.Style.Button")
    {
        var button = new Button
        { Content = title, HorizontalAlignment = HorizontalAlignment.Stretch }.WithResource(
            FrameworkElement.StyleProperty, styleKey);
        // The click handler drops the sender and event args and runs the action synchronously on
        // the UI thread.
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>A themed popup separator — in code, never the default 3-D <c>&lt;Separator/&gt;</c>.</summary>
    public static Rectangle Hairline() =>
        new Rectangle().WithResource(FrameworkElement.StyleProperty, "Zc.Style.Hairline");
}

/// <summary>A bindable value that remembers its last-read value and announces a change only when the
/// source genuinely differs, so an unchanged property stays idle.</summary>
internal sealed class Bound<T> : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Source reader, called at construction and again on each Refresh.
    /// </summary>
    private readonly Func<T> _get;
    /// <summary>
    /// Optional write-back; when null, setting Value only updates the cached copy.
    /// </summary>
    private readonly Action<T>? _set;
    /// <summary>
    /// Equality test used by both the setter and Refresh; it defaults to the type's default
    /// EqualityComparer.
    /// </summary>
    private readonly Func<T, T, bool> _same;
    private T _last;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public Bound(Func<T> get, Action<T>? set = null, Func<T, T, bool>? same = null)
    {
        _get = get;
        _set = set;
        _same = same ?? EqualityComparer<T>.Default.Equals;
        // The source is read once here so Value is valid before any Refresh, and no change event
        // is raised for this first read.
        _last = get();
    }

    /// <summary>The remembered value. Reads never touch the source, so a binding re-reading this between
    /// explicit <see cref="Refresh"/>es can never feed a "new" value back into the chain.</summary>
    public T Value
    {
        get => _last;
        set
        {
            // An equal write is dropped before touching the source, and a real write updates the
            // cache and the source but raises no PropertyChanged.
            if (_same(_last, value)) return;
            _last = value;
            _set?.Invoke(value);
        }
    }

    /// <summary>Re-read the source; announces a change only when the value genuinely differs.
    /// Run at well-defined points (after a render settles, when a popover opens) rather than from a
    /// binding, so the notification->read->notify cycle is broken at the source.</summary>
    public void Refresh()
    {
        // Only this path raises PropertyChanged: with the double comparer, a source moving from
        // 1.0 to 1.0000000001 stays silent, while 1.0 to 1.5 updates the cache and notifies.
        var current = _get();
        if (_same(_last, current)) return;
        _last = current;
        // The name matches the "Value" path that Ui.Bind uses, so bound controls re-read the
        // cached value.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Value)));
    }
}

/// <summary>Token-bound numeric leaves for editor chrome. Bind these rather than a
/// fresh per-call <c>double</c> lambda — see <see cref="Bound{T}"/>.</summary>
internal static class BoundFactory
{
    /// <summary>A double-backed value — opacity, corner radius, font size, etc.</summary>
    public static Bound<double> Double(Func<double> get, Action<double>? set = null) =>
        new(get, set, (a, b) => Math.Abs(a - b) < 1e-6 * Math.Max(1.0, Math.Abs(a)));
}
