/*
 * Draws a labelled slider from a header row, holding the label and the formatted value, and a bar
 * holding the track, a brand-coloured fill and a round thumb moved by a translate transform. A
 * change to any dependency property, to the bar's size or to IsEnabled runs UpdateVisuals, which
 * places the thumb and fill from the value's fraction of the range. Mouse presses, drags and the
 * arrow, Home and End keys all go through SetByUser, which clamps the value and raises
 * ValueChanged only for user changes. A drag is bracketed by DragStarted, raised on the press that
 * takes mouse capture, and DragCompleted, raised when that capture is lost, whether on release or
 * otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Documents;

namespace BrideZo.App.Design
{
    /// <summary>
    /// A self-drawn slider.
    ///
    /// The whole bar is the hit target: pressing jumps the value to the point that was
    /// pressed, and tracking continues while the mouse button is held outside the control.
    /// </summary>
    public class DesignSlider : UserControl
    {
        /// <summary>
        /// Thumb diameter in DIPs. It is also the bar height and the width subtracted from the bar
        /// to get the thumb's travel.
        /// </summary>
        private const double Thumb = 22;

        private readonly TextBlock _label;
        private readonly TextBlock _valueText;
        private readonly Grid _area;
        private readonly Border _fill;
        private readonly Ellipse _thumb;
        private readonly TranslateTransform _shift;
        private readonly StackPanel _root = new();
        /// <summary>
        /// True from a press on the bar until mouse capture is lost. Shared by the mouse handlers
        /// and EndDrag.
        /// </summary>
        private bool _dragging;

        public DesignSlider()
        {
            // Focusable so the value can also be adjusted from the keyboard; no focus
            // visual is drawn.
            Focusable = true;
            IsTabStop = true;
            FocusVisualStyle = null;

            _label = new TextBlock { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
            _valueText = new TextBlock
            {
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(8, 0, 0, 0),
            };
            Typography.SetNumeralAlignment(_valueText, FontNumeralAlignment.Tabular);

            var header = new Grid();
            // The label takes the remaining width and trims. The value column on the right sizes
            // to its text.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_valueText, 1);
            header.Children.Add(_label);
            header.Children.Add(_valueText);

            // Track and fill share one Grid so the fill always lands behind the thumb.
            var track = new Border
            {
                Height = 4,
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Center,
            };
            track.SetResourceReference(Border.BackgroundProperty, "Zc.Brush.Track");

            _fill = new Border
            {
                Height = 4,
                CornerRadius = new CornerRadius(2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _fill.SetResourceReference(Border.BackgroundProperty, "Zc.Brush.Brand");

            // Left-aligned, so the translate offset alone sets its horizontal position.
            _thumb = new Ellipse { Width = Thumb, Height = Thumb, Fill = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            _shift = new TranslateTransform();
            _thumb.RenderTransform = _shift;
            _thumb.Effect = DesignUi.Shadow(0.22, 3, 1);

            _area = new Grid
            {
                Height = Thumb,
                Background = Brushes.Transparent,   // the whole bar is the hit target
                Margin = new Thickness(0, 6, 0, 0),
                SnapsToDevicePixels = false,
            };
            _area.Children.Add(track);
            _area.Children.Add(_fill);
            _area.Children.Add(_thumb);

            _root.Children.Add(header);
            _root.Children.Add(_area);
            Content = _root;

            _area.SizeChanged += (_, _) => UpdateVisuals();
            _area.MouseLeftButtonDown += OnAreaMouseDown;
            _area.MouseMove += OnAreaMouseMove;
            // Every way the capture ends, release included, finishes the drag here.
            _area.LostMouseCapture += (_, _) => EndDrag();
            IsEnabledChanged += (_, _) => UpdateVisuals();
            // Draws the default state once, before any property is set.
            UpdateVisuals();
        }

        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
            nameof(Label), typeof(string), typeof(DesignSlider), new PropertyMetadata("", OnVisualChanged));
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double), typeof(DesignSlider),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnVisualChanged, CoerceValue));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(double), typeof(DesignSlider), new PropertyMetadata(0d, OnRangeChanged));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(double), typeof(DesignSlider), new PropertyMetadata(100d, OnRangeChanged));
        public static readonly DependencyProperty ValueFormatProperty = DependencyProperty.Register(
            nameof(ValueFormat), typeof(string), typeof(DesignSlider), new PropertyMetadata("{0:0}", OnVisualChanged));

        public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
        public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public string ValueFormat { get => (string)GetValue(ValueFormatProperty); set => SetValue(ValueFormatProperty, value); }

        /// <summary>Raised for every user driven change, not for programmatic ones.</summary>
        public event Action<double>? ValueChanged;

        /// <summary>Raised when a drag or a keyboard step starts and ends.</summary>
        public event Action? DragStarted;
        public event Action? DragCompleted;

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var s = (DesignSlider)d;
            var min = s.Minimum;
            // Clamps to Minimum..Maximum. When Maximum is below Minimum the upper bound becomes
            // Minimum, so the value is pinned there. Example: on 0 to 100, 150 becomes 100 and -5
            // becomes 0; on 50 to 20, every value becomes 50.
            return Math.Min(Math.Max(s.Maximum, min), Math.Max(min, (double)baseValue));
        }

        private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((DesignSlider)d).UpdateVisuals();

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Re-applies the clamp to the current value when the range moves. No ValueChanged is
            // raised for this.
            d.CoerceValue(ValueProperty);
            ((DesignSlider)d).UpdateVisuals();
        }

        /// <summary>
        /// Never zero, so a range whose Maximum equals its Minimum does not divide by zero;
        /// Fraction clamps the result.
        /// </summary>
        private double Span => Math.Max(Maximum - Minimum, double.Epsilon);

        private double Fraction => Math.Min(1, Math.Max(0, (Value - Minimum) / Span));

        private void UpdateVisuals()
        {
            var enabled = IsEnabled;
            _label.Text = Label;
            _label.Opacity = enabled ? 0.7 : 1;
            _label.SetResourceReference(TextBlock.ForegroundProperty, enabled ? "Zc.Brush.Ink" : "Zc.Brush.DisabledInk");
            _valueText.SetResourceReference(TextBlock.ForegroundProperty, enabled ? "Zc.Brush.SecondaryInk" : "Zc.Brush.DisabledInk");
            // Formats with the current culture and falls back to a plain integer on a bad
            // format string.
            var format = string.IsNullOrEmpty(ValueFormat) ? "{0:0}" : ValueFormat;
            try
            {
                _valueText.Text = string.Format(CultureInfo.CurrentCulture, format, Value);
            }
            catch (FormatException)
            {
                _valueText.Text = Value.ToString("0", CultureInfo.CurrentCulture);
            }

            _fill.Opacity = enabled ? 1 : 0.35;
            _root.Opacity = enabled ? 1 : 0.7;

            // The thumb's left edge travels over the bar width less one thumb. Example: a width of
            // 222 gives 200 DIPs of travel, and Value 25 on 0 to 100 shifts the thumb 50 and makes
            // the fill 61 wide.
            var travel = Math.Max(0, _area.ActualWidth - Thumb);
            _shift.X = travel * Fraction;
            // The fill reaches the centre of the thumb.
            _fill.Width = Math.Max(4, travel * Fraction + Thumb / 2);
        }

        private void SetFromPoint(Point point)
        {
            var width = _area.ActualWidth;
            // Maps the pointer so the thumb's centre lands under it. Example: with width 222, x
            // 111 gives (111 - 11) / 200 = 0.5, the middle of the range, and any x at or below 11
            // gives the minimum. Math.Max(1, …) prevents a division by zero when the bar is no
            // wider than the thumb.
            var fraction = Math.Min(1, Math.Max(0, (point.X - Thumb / 2) / Math.Max(1, width - Thumb)));
            SetByUser(Minimum + fraction * Span);
        }

        private void SetByUser(double value)
        {
            // Clamped the same way as CoerceValue, so the comparison below sees the value that
            // will be stored.
            value = Math.Min(Math.Max(Maximum, Minimum), Math.Max(Minimum, value));
            var previous = Value;
            // Equal values raise nothing, so dragging within one position or pressing Left at the
            // minimum fires no ValueChanged.
            if (value == previous) return;
            Value = value;
            // Passes Value read back after coercion.
            ValueChanged?.Invoke(Value);
        }

        private void OnAreaMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsEnabled) return;
            // Focus comes first, so arrow keys then work on the slider that was just clicked.
            Focus();
            _dragging = true;
            _area.CaptureMouse();
            // Raised before the first value change, so listeners see the drag start before any
            // ValueChanged.
            DragStarted?.Invoke();
            SetFromPoint(e.GetPosition(_area));
            e.Handled = true;
        }

        private void OnAreaMouseMove(object sender, MouseEventArgs e)
        {
            // Moves made with the button up are ignored, even while _dragging is still set.
            if (_dragging && e.LeftButton == MouseButtonState.Pressed)
                SetFromPoint(e.GetPosition(_area));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Releasing capture raises LostMouseCapture, which runs EndDrag, so the drag is not
            // ended here directly.
            if (_dragging) _area.ReleaseMouseCapture();
        }

        private void EndDrag()
        {
            // Ignores a capture loss that was not part of a drag.
            if (!_dragging) return;
            _dragging = false;
            DragCompleted?.Invoke();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!IsEnabled || e.Handled) return;
            // Each key press moves one hundredth of the range: 1 on 0 to 100, or 0.05 on 0 to 5.
            var step = Span / 100;
            double? target = e.Key switch
            {
                Key.Left or Key.Down => Value - step,
                Key.Right or Key.Up => Value + step,
                Key.Home => Minimum,
                Key.End => Maximum,
                _ => null,
            };
            if (target is null) return;
            e.Handled = true;
            // Each key press is reported as a drag of its own, with at most one ValueChanged
            // between start and end.
            DragStarted?.Invoke();
            SetByUser(target.Value);
            DragCompleted?.Invoke();
        }
    }
}
