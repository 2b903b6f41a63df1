/*
 * Shows a row of equal-width segments, one per SegmentItem, and runs an item's Action when its
 * segment is clicked. Setting Items, or changing a collection that raises change notifications,
 * discards every segment and builds new ones from the items. Selection is therefore shown by
 * supplying items whose IsSelected is set, not by any state kept in the control. Each segment
 * tracks its own press with a local flag and mouse capture, so an action runs only when the press
 * and the release both belong to that segment.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrideZo.App.Design
{
    /// <summary>One segment of a <see cref="DesignSegmented"/>.</summary>
    public sealed record SegmentItem(string Title, bool IsSelected, Action Action);

    /// <summary>
    /// A lightweight segmented control that rebuilds its segments whenever the
    /// items change.
    /// </summary>
    public class DesignSegmented : UserControl
    {
        private readonly Border _track = new()
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(3),
        };
        /// <summary>
        /// A single row makes the grid give every segment the same width.
        /// </summary>
        private readonly System.Windows.Controls.Primitives.UniformGrid _grid = new() { Rows = 1 };

        public DesignSegmented()
        {
            Focusable = false;
            IsTabStop = false;
            _track.SetResourceReference(Border.BackgroundProperty, "Zc.Brush.SegmentTrack");
            _track.Child = _grid;
            Content = _track;

            // Dims the whole track to half opacity while disabled.
            IsEnabledChanged += (_, _) => _track.Opacity = IsEnabled ? 1 : 0.5;
        }

        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
            nameof(Items), typeof(IEnumerable<SegmentItem>), typeof(DesignSegmented),
            new PropertyMetadata(null, OnItemsChanged));

        public IEnumerable<SegmentItem> Items
        {
            get => (IEnumerable<SegmentItem>)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var s = (DesignSegmented)d;
            // Unhooks the previous collection, so a list that has been replaced no longer triggers
            // rebuilds here.
            if (e.OldValue is INotifyCollectionChanged oldChanged) oldChanged.CollectionChanged -= s.OnCollectionChanged;
            if (e.NewValue is INotifyCollectionChanged newChanged) newChanged.CollectionChanged += s.OnCollectionChanged;
            // A plain sequence without change notifications is read only here, so later edits to
            // it are not shown until Items is set again.
            s.Rebuild();
        }

        private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

        private void Rebuild()
        {
            // Old segments and their handlers are discarded before new ones are made. A null Items
            // leaves the track empty.
            _grid.Children.Clear();
            var items = Items;
            if (items is null) return;
            foreach (var item in items) _grid.Children.Add(MakeSegment(item));
        }

        private static UIElement MakeSegment(SegmentItem item)
        {
            var button = new Border
            {
                MinHeight = 30,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Transparent,
                Background = Brushes.Transparent,
            };
            var text = new TextBlock
            {
                Text = item.Title,
                FontSize = 13,
                FontWeight = item.IsSelected ? FontWeights.SemiBold : FontWeights.Normal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            text.SetResourceReference(TextBlock.ForegroundProperty,
                item.IsSelected ? "Zc.Brush.Ink" : "Zc.Brush.SecondaryInk");
            button.Child = text;

            var root = new Grid
            {
                Background = Brushes.Transparent,   // keeps the whole cell hittable
            };

            // The selected segment is a raised card in both themes.
            if (item.IsSelected)
            {
                // Sits behind the button in the same Grid cell, so the card and its shadow lie
                // under the text.
                var lift = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Effect = DesignUi.Shadow(0.12, 2, 1),
                };
                lift.SetResourceReference(Border.BackgroundProperty, "Zc.Brush.Card");
                root.Children.Add(lift);
                button.SetResourceReference(Border.BorderBrushProperty, "Zc.Brush.CardBorder");
            }

            root.Children.Add(button);

            // Captured by both handlers below, so each segment has its own flag.
            var pressed = false;
            root.MouseLeftButtonDown += (_, e) =>
            {
                pressed = true;
                // Capture keeps the release coming to this segment even if the pointer leaves it.
                root.CaptureMouse();
                e.Handled = true;
            };
            root.MouseLeftButtonUp += (_, e) =>
            {
                // Ignores a release that did not start with a press on this segment.
                if (!pressed) return;
                pressed = false;
                // Hit-tested at the release point, since IsMouseOver stays true while the capture
                // is held. The action runs only when the pointer is released over the segment.
                var inside = root.InputHitTest(e.GetPosition(root)) != null;
                root.ReleaseMouseCapture();
                e.Handled = true;
                if (inside) item.Action();
            };
            // If capture is taken away elsewhere, the press is cancelled and the next release does
            // nothing.
            root.LostMouseCapture += (_, _) => pressed = false;
            return root;
        }
    }
}
