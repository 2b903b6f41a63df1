/*
 * Start screen that turns button clicks, the Paste and Open commands and file drops into calls on
 * callbacks supplied by its creator; it does no capture work itself. It also mirrors the shortcut
 * settings: the area button shows its key caps, and a hint grid lists each configured shortcut,
 * two per row. The grid is built at construction and rebuilt on every shortcut change until the
 * window closes and drops its subscription.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrideZo.App.Design;
using BrideZo.Core;

namespace BrideZo.App.Views
{
    public partial class WelcomeWindow : ThemedWindow
    {
        private readonly CaptureSettings _settings;
        /// <summary>
        /// All actions go through these callbacks, which are invoked directly and so must be
        /// non-null.
        /// </summary>
        private readonly System.Action _onCaptureArea;
        private readonly System.Action _onCaptureFullScreen;
        private readonly System.Action _onOpenClipboard;
        private readonly System.Action _onOpenFile;
        private readonly System.Action<IReadOnlyList<string>> _onDropPaths;

        public WelcomeWindow(
            CaptureSettings settings,
            System.Action onCaptureArea,
            System.Action onCaptureFullScreen,
            System.Action onOpenClipboard,
            System.Action onOpenFile,
            System.Action<IReadOnlyList<string>> onDropPaths)
        {
            _settings = settings;
            _onCaptureArea = onCaptureArea;
            _onCaptureFullScreen = onCaptureFullScreen;
            _onOpenClipboard = onOpenClipboard;
            _onOpenFile = onOpenFile;
            _onDropPaths = onDropPaths;

            // InitializeComponent must run before RefreshShortcuts, which writes to the named
            // elements it creates.
            InitializeComponent();
            RefreshShortcuts();
            _settings.PropertyChanged += OnSettingsChanged;
            // Unsubscribing on close stops the settings object from keeping the closed window
            // alive and rebuilding its controls.
            Closed += (_, _) => _settings.PropertyChanged -= OnSettingsChanged;
        }

        private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A null property name signals that every property may have changed, so it also
            // triggers a rebuild; all other properties are ignored.
            if (e.PropertyName is null or "AreaShortcut" or "WindowShortcut" or "FullScreenShortcut" or "ClipboardShortcut")
            {
                // Invoke runs the rebuild on the window's thread and blocks the caller until it
                // ends, since WPF elements may only be touched from that thread.
                Dispatcher.Invoke(RefreshShortcuts);
            }
        }

        private void RefreshShortcuts()
        {
            if (_settings.AreaShortcut is { } area)
            {
                AreaKeyCaps.Caps = area.KeyCaps;
                AreaKeyCaps.Visibility = Visibility.Visible;
            }
            else
            {
                AreaKeyCaps.Visibility = Visibility.Collapsed;
            }

            var hints = new List<(string Title, GlobalShortcut Shortcut)>();
            AddHint(Loc.L("영역 캡처"), _settings.AreaShortcut, hints);
            AddHint(Loc.L("창 캡처"), _settings.WindowShortcut, hints);
            AddHint(Loc.L("전체 화면 캡처"), _settings.FullScreenShortcut, hints);
            AddHint(Loc.L("클립보드 이미지 편집"), _settings.ClipboardShortcut, hints);

            HintRows.Children.Clear();
            // Hints are laid out two per row. With three configured shortcuts, i takes 0 and 2,
            // giving rows [area, window] and [full screen]. Only rows after the first get a top
            // margin of 10.
            for (var i = 0; i < hints.Count; i += 2)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, i == 0 ? 0 : 10, 0, 0) };
                foreach (var (title, shortcut) in hints.Skip(i).Take(2))
                {
                    // Only the second cell in a row gets a 28-unit left gap, which separates it
                    // from the first.
                    var cell = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(row.Children.Count == 0 ? 0 : 28, 0, 0, 0) };
                    cell.Children.Add(new KeyCaps { Caps = shortcut.KeyCaps, VerticalAlignment = VerticalAlignment.Center });
                    var label = new TextBlock { Text = title, FontSize = 12, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                    // A resource reference, unlike a fixed brush, keeps the label colour in step
                    // with theme resource changes.
                    label.SetResourceReference(TextBlock.ForegroundProperty, "Zc.Brush.KeyText");
                    cell.Children.Add(label);
                    row.Children.Add(cell);
                }
                HintRows.Children.Add(row);
            }
        }

        private static void AddHint(string title, GlobalShortcut? shortcut, List<(string Title, GlobalShortcut Shortcut)> hints)
        {
            if (shortcut is not null)
            {
                hints.Add((title, shortcut));
            }
        }

        private void OnAreaClick(object sender, RoutedEventArgs e) => _onCaptureArea();
        private void OnFullScreenClick(object sender, RoutedEventArgs e) => _onCaptureFullScreen();
        private void OnClipboardClick(object sender, RoutedEventArgs e) => _onOpenClipboard();
        private void OnOpenFileClick(object sender, RoutedEventArgs e) => _onOpenFile();

        /// <summary>
        /// These handle the Paste and Open command bindings, so those commands' keyboard gestures
        /// reach the same callbacks as the clipboard and open-file buttons.
        /// </summary>
        private void OnClipboardCommand(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) => _onOpenClipboard();
        private void OnOpenFileCommand(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) => _onOpenFile();

        private static bool HasFiles(DragEventArgs e) => e.Data.GetDataPresent(DataFormats.FileDrop);

        private void SetTargeted(bool targeted)
        {
            DropFill.Visibility = targeted ? Visibility.Visible : Visibility.Collapsed;
            DropBorder.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, targeted ? "Zc.Brush.Indigo" : "Zc.Brush.Dashed");
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            if (HasFiles(e))
            {
                // A copy effect plus the highlight signals that the drop will be accepted. Other
                // data gets no effect and no highlight.
                e.Effects = DragDropEffects.Copy;
                SetTargeted(true);
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            // Effects is recomputed on every move, so the cursor keeps showing whether the data
            // would be accepted.
            e.Effects = HasFiles(e) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            base.OnDragLeave(e);
            SetTargeted(false);
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            // The highlight is cleared here as well, because a completed drop ends the drag
            // without a leave event.
            SetTargeted(false);
            // Only a non-empty path array reaches the callback. Anything else is ignored but still
            // marked handled.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
            {
                _onDropPaths(paths);
            }
            e.Handled = true;
        }
    }
}
