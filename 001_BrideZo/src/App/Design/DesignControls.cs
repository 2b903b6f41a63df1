/*
 * The design system's small building blocks that the windows and the inspector name: the themed
 * window base, key caps, the rounded card, a wrapping flow panel, a colour well and the section
 * icon tile. Colours come from the Zc.* theme resources, so they follow the appearance mode.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrideZo.App.Design
{
    /// <summary>A window on the theme's background, with the app icon and a title bar that follows light or dark.</summary>
    public class ThemedWindow : Window
    {
        public ThemedWindow()
        {
            SetResourceReference(BackgroundProperty, "Zc.Brush.WindowBackground");
            SetResourceReference(ForegroundProperty, "Zc.Brush.Ink");
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/AppIcon.ico"));
            SourceInitialized += (_, _) => ApplyTitleBar();
        }

        /// <summary>Dark title bar when the window background is dark (Windows 10 20H1 and later).</summary>
        public void ApplyTitleBar()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == 0) return;
            int dark = TryFindResource("Zc.Brush.WindowBackground") is SolidColorBrush { Color: var c }
                && c.R * 0.299 + c.G * 0.587 + c.B * 0.114 < 128 ? 1 : 0;
            DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    }

    /// <summary>One key cap per string, e.g. ["Ctrl", "Shift", "A"].</summary>
    public class KeyCaps : StackPanel
    {
        private IReadOnlyList<string> _caps = [];

        public KeyCaps()
        {
            Orientation = Orientation.Horizontal;
        }

        public KeyCapStyle CapStyle { get; set; } = KeyCapStyle.Plain;

        public IReadOnlyList<string> Caps
        {
            get => _caps;
            set
            {
                _caps = value;
                Children.Clear();
                foreach (var cap in value)
                {
                    var label = new TextBlock { Text = cap, FontSize = 12, FontWeight = FontWeights.SemiBold };
                    var border = new Border
                    {
                        Child = label,
                        MinWidth = 24,
                        Padding = new Thickness(7, 3, 7, 3),
                        Margin = new Thickness(Children.Count == 0 ? 0 : 4, 0, 0, 0),
                        CornerRadius = new CornerRadius(6),
                        BorderThickness = new Thickness(1),
                    };
                    label.HorizontalAlignment = HorizontalAlignment.Center;
                    if (CapStyle == KeyCapStyle.OnBrand)
                    {
                        label.Foreground = Brushes.White;
                        border.Background = DesignUi.Brush(0x33, 0xFF, 0xFF, 0xFF);
                        border.BorderBrush = DesignUi.Brush(0x55, 0xFF, 0xFF, 0xFF);
                    }
                    else
                    {
                        label.SetResourceReference(TextBlock.ForegroundProperty, "Zc.Brush.KeyText");
                        border.SetResourceReference(Border.BackgroundProperty, "Zc.Brush.Card");
                        border.SetResourceReference(Border.BorderBrushProperty, "Zc.Brush.CardBorder");
                    }
                    Children.Add(border);
                }
            }
        }
    }

    /// <summary>A rounded card on the theme's card colours.</summary>
    public class DesignCard : ContentControl
    {
        public DesignCard()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.PaddingProperty, new Thickness(14));
            border.SetResourceReference(Border.BackgroundProperty, "Zc.Brush.Card");
            border.SetResourceReference(Border.BorderBrushProperty, "Zc.Brush.CardBorder");
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(DesignCard)) { VisualTree = border };
            Focusable = false;
        }
    }

    /// <summary>Lays children left to right and wraps, with Spacing between items and LineSpacing between lines.</summary>
    public class FlowPanel : Panel
    {
        public double Spacing { get; set; }
        public double LineSpacing { get; set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            return Layout(availableSize.Width, measure: true, arrange: false);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Layout(finalSize.Width, measure: false, arrange: true);
            return finalSize;
        }

        private Size Layout(double width, bool measure, bool arrange)
        {
            double x = 0, y = 0, lineHeight = 0, widest = 0;
            foreach (UIElement child in InternalChildren)
            {
                if (measure) child.Measure(new Size(width, double.PositiveInfinity));
                var size = child.DesiredSize;
                if (x > 0 && x + size.Width > width)
                {
                    x = 0;
                    y += lineHeight + LineSpacing;
                    lineHeight = 0;
                }
                if (arrange) child.Arrange(new Rect(new Point(x, y), size));
                x += size.Width + Spacing;
                widest = Math.Max(widest, x - Spacing);
                lineHeight = Math.Max(lineHeight, size.Height);
            }
            return new Size(widest, y + lineHeight);
        }
    }

    /// <summary>A colour swatch; clicking it opens the system colour picker. Color binds two-way.</summary>
    public class DesignColorWell : Border
    {
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
            nameof(Color), typeof(Color), typeof(DesignColorWell),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((DesignColorWell)d).Background = DesignUi.Brush((Color)e.NewValue)));

        public DesignColorWell()
        {
            Width = 44;
            Height = 26;
            CornerRadius = new CornerRadius(7);
            BorderThickness = new Thickness(1);
            Cursor = System.Windows.Input.Cursors.Hand;
            Background = DesignUi.Brush(Color);
            SetResourceReference(BorderBrushProperty, "Zc.Brush.ControlBorder");
            IsEnabledChanged += (_, _) => Opacity = IsEnabled ? 1 : 0.4;
            MouseLeftButtonUp += (_, _) => Pick();
        }

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        private void Pick()
        {
            var c = Color;
            using var dialog = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true,
                Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B),
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                Color = Color.FromArgb(c.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
        }
    }

    /// <summary>A section header's icon on a rounded brand tile.</summary>
    public class IconTile : Border
    {
        private readonly DesignIcon _icon = new() { Foreground = Brushes.White };

        public IconTile()
        {
            CornerRadius = new CornerRadius(9);
            SetResourceReference(BackgroundProperty, "Zc.Brush.Brand");
            Child = _icon;
            Size = 34;
        }

        public string Icon
        {
            get => _icon.Name;
            set => _icon.Name = value;
        }

        public double Size
        {
            get => Width;
            set
            {
                Width = Height = value;
                _icon.Size = value * 0.55;
            }
        }
    }
}
