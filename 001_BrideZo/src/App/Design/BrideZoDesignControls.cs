/*
 * Builds a dropdown selector entirely in code. It has a face that shows the selected option's
 * label and a chevron, and a popup whose rows are rebuilt from Options each time it opens. Changes
 * to Options or SelectedValue redraw only the face label; the rows exist only while the popup is
 * open. Clicking the face toggles the popup, and a timestamp guard stops the click that dismissed
 * it from reopening it at once. Picking a row closes the popup first, then sets SelectedValue and
 * raises Selected in a later dispatcher callback. The face border and chevron follow open state,
 * hover and enablement through one refresh method.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrideZo.App.Design
{
    /// <summary>Entry in a <see cref="DesignDropdown"/>.</summary>
    public sealed record DropdownOption(object Value, string Title, string? Leading = null, string? Detail = null);

    /// <summary>Design dark select: face + chevron and a popover with check
    /// marks. The popover draws its own shadow.</summary>
    public class DesignDropdown : UserControl
    {
        /// <summary>
        /// Both properties share one callback that rebuilds only the face label; rows already shown
        /// in an open popup are not rebuilt.
        /// </summary>
        public static readonly DependencyProperty OptionsProperty =
            DependencyProperty.Register(nameof(Options), typeof(IEnumerable<DropdownOption>), typeof(DesignDropdown), new PropertyMetadata(null, OnSelectionChanged));

        /// <summary>
        /// Two-way by default, so a bound source receives the value written back when the user
        /// picks a row.
        /// </summary>
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register(nameof(SelectedValue), typeof(object), typeof(DesignDropdown), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectionChanged));

        private readonly Border _face;
        private readonly StackPanel _label;
        private readonly Path _chevron;
        private readonly Popup _popup;
        private readonly StackPanel _rows;
        /// <summary>
        /// Environment.TickCount64 in milliseconds at the last popup close, read by the reopen
        /// guard in OnMouseLeftButtonDown.
        /// </summary>
        private long _closedAt;

        static DesignDropdown()
        {
            // Default width of 180 when the host sets none; Open falls back to this value before
            // layout has produced an ActualWidth.
            WidthProperty.OverrideMetadata(typeof(DesignDropdown), new FrameworkPropertyMetadata(180.0));
        }

        public DesignDropdown()
        {
            _face = new Border { Height = 32, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Background = Brushes.Transparent };
            _label = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _chevron = DesignUi.Chevron("Zc.Brush.SecondaryInk", 1.8);
            // StaysOpen false lets an outside click close the popup; AllowsTransparency lets the
            // area around the rounded, shadowed panel stay clear.
            _popup = new Popup { AllowsTransparency = true, StaysOpen = false, Placement = PlacementMode.Bottom, PopupAnimation = PopupAnimation.Fade };
            _rows = new StackPanel { Orientation = Orientation.Vertical };

            // The control takes no keyboard focus and is driven only by the mouse.
            Focusable = false;
            IsTabStop = false;

            // A transparent rather than null background makes the whole 32-pixel strip
            // hit-testable, so a click anywhere on it reaches OnMouseLeftButtonDown.
            var root = new Grid { Background = Brushes.Transparent, Height = 32 };
            // This card sits under _face and supplies the fill and shadow, while _face on top
            // carries only the state-dependent border.
            var faceCard = new Border { CornerRadius = new CornerRadius(10), Effect = DesignUi.Shadow(0.05, 2, 1) };
            faceCard.SetResourceReference(Border.BackgroundProperty, "Zc.Brush.ButtonFill");

            var content = new Grid { Margin = new Thickness(12, 0, 12, 0) };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _chevron.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(_chevron, 1);
            content.Children.Add(_label);
            content.Children.Add(_chevron);
            _face.Child = content;

            root.Children.Add(faceCard);
            root.Children.Add(_face);
            root.Children.Add(_popup);
            Content = root;

            // The 8-pixel margin leaves room for the shadow inside the popup; the offsets below
            // compensate for it.
            var panel = new Border
            {
                Margin = new Thickness(8),
                Padding = new Thickness(6),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Effect = DesignUi.Shadow(0.25, 5, 2),
                Child = _rows,
                SnapsToDevicePixels = true
            };
            panel.SetResourceReference(Border.BackgroundProperty, "Zc.Brush.Card");
            panel.SetResourceReference(Border.BorderBrushProperty, "Zc.Brush.CardBorder");
            // Marking button events handled inside the panel keeps clicks on padding or row gaps
            // from routing up to this control and toggling the popup.
            panel.MouseLeftButtonDown += (_, e) => e.Handled = true;
            panel.MouseLeftButtonUp += (_, e) => e.Handled = true;
            _popup.Child = panel;
            _popup.PlacementTarget = _face;
            // Placed below the face, a -8 horizontal offset against the 8-pixel margin puts the
            // card flush with the face's left edge, and -4 vertical plus 8 margin leaves a 4-pixel
            // gap under the face.
            _popup.HorizontalOffset = -8;
            _popup.VerticalOffset = -4;
            // Recording the close time arms the reopen guard; both handlers refresh the border and
            // chevron for the new state.
            _popup.Closed += (_, _) => { _closedAt = Environment.TickCount64; UpdateFace(); };
            _popup.Opened += (_, _) => UpdateFace();
            MouseEnter += (_, _) => UpdateFace();
            MouseLeave += (_, _) => UpdateFace();
            IsEnabledChanged += (_, _) =>
            {
                // Disabling closes an open popup, and half opacity is the only disabled visual.
                if (!IsEnabled) _popup.IsOpen = false;
                Opacity = IsEnabled ? 1 : 0.5;
            };
            UpdateLabel();
            UpdateFace();
        }

        public IEnumerable<DropdownOption>? Options
        {
            get => (IEnumerable<DropdownOption>?)GetValue(OptionsProperty);
            set => SetValue(OptionsProperty, value);
        }

        public object? SelectedValue
        {
            get => GetValue(SelectedValueProperty);
            set => SetValue(SelectedValueProperty, value);
        }

        /// <summary>
        /// Raised only when the user picks a row, after SelectedValue has been written; setting
        /// SelectedValue from code does not raise it.
        /// </summary>
        public event Action<object?>? Selected;

        private static void OnSelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => ((DesignDropdown)d).UpdateLabel();

        /// <summary>
        /// Linear search using Equals on Value. It returns the first match, so with duplicate
        /// values the earliest option wins. It returns null when Options is null or nothing
        /// matches; a null SelectedValue matches an option whose Value is null.
        /// </summary>
        private DropdownOption? SelectedOption
        {
            get
            {
                if (Options == null) return null;
                foreach (var option in Options)
                    if (Equals(option.Value, SelectedValue)) return option;
                return null;
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Skips clicks already marked handled, such as those swallowed by the popup panel.
            if (!IsEnabled || e.Handled) return;
            e.Handled = true;
            if (_popup.IsOpen)
            {
                _popup.IsOpen = false;
                return;
            }
            // Reopen-on-click suppression: the face lies under the open popup, so the click
            // that closes it must not reopen it.
            if (Environment.TickCount64 - _closedAt < 250) return;
            Open();
        }

        private void Open()
        {
            // Rows are rebuilt on every open, so they reflect the current Options and selection;
            // earlier rows are discarded.
            BuildRows();
            // The popover matches the face width; the rows carry the check marks.
            double width = ActualWidth > 0 ? ActualWidth : Width;
            // The panel gets the face width, so the card lines up with the face while the popup
            // itself is 16 pixels wider because of the margin.
            if (_popup.Child is Border panel) panel.Width = width;
            _popup.IsOpen = true;
        }

        private void UpdateLabel()
        {
            _label.Children.Clear();
            var selected = SelectedOption;
            if (selected == null) return;
            // The face label uses Medium weight and passes no tracking list because it never takes
            // the hover inversion.
            AddLabelParts(_label, selected, FontWeights.Medium, "Zc.Brush.Ink", "Zc.Brush.SecondaryInk", null);
        }

        private void UpdateFace()
        {
            // Open state outranks hover: the border stays indigo while open wherever the pointer
            // is, and the hover border appears only when enabled.
            bool open = _popup.IsOpen;
            if (open)
                _face.BorderBrush = DesignUi.Indigo(0.7);
            else if (IsMouseOver && IsEnabled)
                _face.SetResourceReference(Border.BorderBrushProperty, "Zc.Brush.ControlBorder");
            else
                _face.SetResourceReference(Border.BorderBrushProperty, "Zc.Brush.Line");

            // A new transform is assigned on every refresh and turns the chevron 180 degrees while
            // open, with no animation.
            _chevron.RenderTransform = new RotateTransform(open ? 180 : 0);
        }

        private void BuildRows()
        {
            _rows.Children.Clear();
            if (Options == null) return;
            foreach (var option in Options)
            {
                _rows.Children.Add(MakeRow(option, Equals(option.Value, SelectedValue)));
                _rows.Children.Add(new Border { Height = 2 });
            }
            // Drops the trailing spacer, so three options yield row, gap, row, gap, row; with no
            // options there is nothing to remove.
            if (_rows.Children.Count > 0) _rows.Children.RemoveAt(_rows.Children.Count - 1);
        }

        private UIElement MakeRow(DropdownOption option, bool selected)
        {
            var row = new Border
            {
                Height = 32,
                CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent,
                Padding = new Thickness(10, 0, 10, 0)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var labels = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Pairs each tracked text block with its resource key, so SetHover can invert colours
            // and later restore the themed brush by key.
            var tracked = new List<(TextBlock Text, string Key)>();
            AddLabelParts(labels, option, selected ? FontWeights.SemiBold : FontWeights.Normal,
                "Zc.Brush.Ink", "Zc.Brush.SecondaryInk", tracked);
            grid.Children.Add(labels);

            // Only the selected row places a check mark in the auto-width second column; other
            // rows leave that column empty.
            Path? check = null;
            if (selected)
            {
                check = new Path
                {
                    Data = Geometry.Parse("M0.8,5 L4.2,8.4 L10.8,0.8"),
                    Width = 12, Height = 9,
                    StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                check.SetResourceReference(Shape.StrokeProperty, "Zc.Brush.Indigo");
                Grid.SetColumn(check, 1);
                grid.Children.Add(check);
            }
            row.Child = grid;

            // A local function that captures this row's own row, tracked and check, so each row
            // keeps its hover state separately.
            void SetHover(bool hovering)
            {
                if (hovering) row.SetResourceReference(Border.BackgroundProperty, "Zc.Brush.Indigo");
                else row.Background = Brushes.Transparent;
                // The highlight is strong indigo, so label text inverts against it.
                foreach (var part in tracked)
                {
                    if (hovering)
                        part.Text.Foreground = part.Key == "Zc.Brush.SecondaryInk"
                            ? DesignUi.Brush(0xCC, 0xFF, 0xFF, 0xFF)
                            : Brushes.White;
                    else
                        part.Text.SetResourceReference(TextBlock.ForegroundProperty, part.Key);
                }
                if (check != null)
                {
                    if (hovering) check.Stroke = Brushes.White;
                    else check.SetResourceReference(Shape.StrokeProperty, "Zc.Brush.Indigo");
                }
            }
            row.MouseEnter += (_, _) => SetHover(true);
            row.MouseLeave += (_, _) => SetHover(false);
            // Handled on button up and marked handled, so the click does not route on to the
            // control.
            row.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                object? value = option.Value;
                // The popup closes before the value changes, and the assignment and Selected event
                // run in a later dispatcher callback after the current mouse handling completes.
                _popup.IsOpen = false;
                Dispatcher.BeginInvoke(() =>
                {
                    SelectedValue = value;
                    Selected?.Invoke(value);
                });
            };
            return row;
        }

        /// <summary>
        /// Adds optional leading text at size 15, then the title at size 13 trimmed with an
        /// ellipsis, then optional detail at size 12 in the secondary colour. Only the title and
        /// detail go into track, so leading text keeps its primary brush under hover.
        /// </summary>
        private static void AddLabelParts(Panel panel, DropdownOption option, FontWeight weight,
            string primaryKey, string secondaryKey, List<(TextBlock Text, string Key)>? track)
        {
            if (option.Leading != null)
            {
                var leading = new TextBlock { Text = option.Leading, FontSize = 15, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
                leading.SetResourceReference(TextBlock.ForegroundProperty, primaryKey);
                panel.Children.Add(leading);
            }
            var title = new TextBlock { Text = option.Title, FontSize = 13, FontWeight = weight, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            title.SetResourceReference(TextBlock.ForegroundProperty, primaryKey);
            panel.Children.Add(title);
            track?.Add((title, primaryKey));
            if (option.Detail != null)
            {
                var detail = new TextBlock { Text = option.Detail, FontSize = 12, Margin = new Thickness(7, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
                detail.SetResourceReference(TextBlock.ForegroundProperty, secondaryKey);
                panel.Children.Add(detail);
                track?.Add((detail, secondaryKey));
            }
        }
    }
}
