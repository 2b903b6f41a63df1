/*
 * Builds the editor's content in code: the toolbar, the canvas with a banner layer stacked over
 * it, and the inspector, all working on one EditorDocument. Toolbar clicks write the document's
 * tool and sticky-tool flag. The document's PropertyChanged, subscribed only while the view is
 * loaded, flows back through OnDocChanged into SyncToolbar and UpdateBanner. Two dispatcher timers
 * end the scan-result and copied banners, and UpdateBanner keys the banner on its content so it is
 * rebuilt only when what it shows changes. Save, copy, copy-text, face-cover and edited-text
 * actions are callbacks passed in by the owner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrideZo.App.Design;
using BrideZo.App.Platform;
using BrideZo.Core;

namespace BrideZo.App.Editor;

/// <summary>
/// The window content: top toolbar, canvas (with the text banner), and inspector.
/// Works on the shared <see cref="EditorDocument"/>.
/// </summary>
public partial class EditorView : UserControl
{
    /// <summary>Inspector column width (Figma).</summary>
    public const double InspectorWidth = 282;

    /// <summary>Top toolbar height (Figma).</summary>
    public const double ToolbarHeight = 58;

    /// <summary>
    /// Order here is the order of the middle toolbar group; Select is not listed because it gets a
    /// group of its own.
    /// </summary>
    static readonly Tool[] NumberedTools =
        [Tool.Text, Tool.Arrow, Tool.Blur, Tool.Rectangle, Tool.FilledRectangle, Tool.Ellipse, Tool.Polygon, Tool.Crop, Tool.CopyText];

    readonly EditorDocument _doc;
    readonly Action _onSave, _onCopy;
    readonly Action<FaceCover> _onCoverFaces;
    /// <summary>
    /// Filled by ToolButtonFor while the toolbar is built; SyncToolbar walks it to mark the button
    /// of the document's current tool as selected.
    /// </summary>
    readonly Dictionary<Tool, ToolButton> _toolButtons = [];
    readonly LockToggle _lock;
    readonly ToolButton _stickerButton;
    readonly Popover _stickers;
    readonly Action _onCopyText;
    readonly Action<string, Guid?> _onCopyEditedText;
    readonly IconButton _historyButton;
    readonly Popover _history;
    /// <summary>
    /// Shares the canvas's grid cell and is added after it, so it draws on top; it holds at most
    /// one banner at a time.
    /// </summary>
    readonly Grid _bannerHost = new() { IsHitTestVisible = true, VerticalAlignment = VerticalAlignment.Stretch };
    /// <summary>
    /// Started when a scan reaches Found; its tick sets _foundDismissed, which hides the found
    /// banner until a later scan reaches Found.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _foundTimer = new() { Interval = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// Hides the copied notice 10 seconds after it turns on, unless the history popover is open at
    /// that moment.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _copiedTimer = new() { Interval = TimeSpan.FromSeconds(10) };

    public CanvasView Canvas { get; }
    public InspectorView Inspector { get; }

    (string Kind, string Text, int Count)? _bannerKey;
    /// <summary>
    /// Holds the content of the banner now shown, null when none. _foundDismissed is set by the
    /// timer or by either found-banner button and cleared when a scan reaches Found again.
    /// </summary>
    bool _foundDismissed;

    public EditorView(EditorDocument doc, Action onSave, Action onCopy, Action<FaceCover> onCoverFaces, Action onCopyText,
        Action<string, Guid?> onCopyEditedText)
    {
        InitializeComponent();
        _doc = doc;
        _onSave = onSave;
        _onCopy = onCopy;
        _onCoverFaces = onCoverFaces;
        _onCopyText = onCopyText;
        _onCopyEditedText = onCopyEditedText;

        // Both children fill the same cell, and the banner host comes second so banners overlay
        // the canvas.
        Canvas = new CanvasView(doc);
        var canvasHost = new Grid();
        canvasHost.Children.Add(Canvas);
        canvasHost.Children.Add(_bannerHost);
        CanvasHost.Child = canvasHost;

        Inspector = new InspectorView(doc);
        InspectorHost.Child = Inspector;

        // Keyboard shortcuts go to the focused element, so the canvas takes focus when clicked
        // (unless text is being edited on it).
        Canvas.PreviewMouseDown += (_, _) => { if (!Canvas.IsEditingText) Canvas.Focus(); };

        // Sticker picker (emoji grid + custom images).
        _stickerButton = new ToolButton("smile", selected: false, Loc.L("스티커 (이모지 / 내 이미지)"));
        // Picking a source adds the sticker, closes the popover and returns focus to the canvas so
        // keyboard shortcuts keep working.
        _stickers = new Popover(_stickerButton, () => new StickerPickerView(StickerLibrary.Shared, source =>
        {
            _doc.AddSticker(source);
            _stickers.Close();
            FocusCanvas();
        }));
        _stickerButton.Click += () => _stickers.Toggle();
        // The sticker button is not in _toolButtons, so its selected look follows the popup's open
        // state rather than the current tool.
        _stickers.Popup.Opened += (_, _) => _stickerButton.Selected = true;
        _stickers.Popup.Closed += (_, _) => _stickerButton.Selected = false;

        // Text history (supporters).
        _historyButton = new IconButton("history", Loc.L("복사한 텍스트 기록 · 편집 (후원자 전용)"));
        _history = new Popover(_historyButton, BuildHistoryView);
        _historyButton.Click += () => _history.Toggle();
        // Closing the history returns focus to the canvas, as the sticker picker does after a
        // pick.
        _history.Popup.Closed += (_, _) => FocusCanvas();

        _foundTimer.Tick += (_, _) => { _foundTimer.Stop(); _foundDismissed = true; UpdateBanner(); };
        // If the history is open when the timer fires, the notice stays on and the timer is not
        // restarted, so the notice lasts until CopiedNoticeVisible changes again.
        _copiedTimer.Tick += (_, _) => { _copiedTimer.Stop(); if (!_history.IsOpen) _doc.CopiedNoticeVisible = false; };

        // Toggling only flips the document flag; the lock's look updates when PropertyChanged
        // reaches SyncToolbar.
        _lock = new LockToggle(() =>
        {
            _doc.StickyTool = !_doc.StickyTool;
            FocusCanvas();
        });

        ToolbarHost.Child = BuildToolbar();
        // Runs now for the initial state and again on Loaded, because document changes made before
        // loading are not observed.
        SyncToolbar();
        Loaded += (_, _) =>
        {
            // Subscribing in Loaded and unsubscribing in Unloaded keeps the shared document's
            // event from holding this view after it leaves the tree.
            _doc.PropertyChanged += OnDocChanged;
            SyncToolbar();
            UpdateBanner();
            FocusCanvas();
        };
        Unloaded += (_, _) =>
        {
            _doc.PropertyChanged -= OnDocChanged;
            // Stopping both timers keeps their ticks from changing the document or the banner
            // after unloading.
            _foundTimer.Stop();
            _copiedTimer.Stop();
        };
    }

    /// <summary>Moves keyboard focus to the canvas once pending input has been processed.</summary>
    public void FocusCanvas() => Dispatcher.BeginInvoke(() => Canvas.Focus(),
        System.Windows.Threading.DispatcherPriority.Input);

    /// <summary>Built when the history popover opens.</summary>
    System.Windows.UIElement BuildHistoryView() => new TextHistoryView(
        SupportReminder.Shared.IsSupporter ? TextHistory.Shared : null,
        _doc.CopiedText,
        _onCopyEditedText,
        () => { _history.Close(); Support.Open(); },
        () => { _history.Close(); AppController.Current.ShowSupport(0); });

    /// <summary>
    /// Every document property change resyncs the toolbar; only the scan, copied-text and notice
    /// properties touch the banner or the timers.
    /// </summary>
    void OnDocChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        SyncToolbar();
        if (e.PropertyName == nameof(EditorDocument.TextScan))
        {
            // Restarting on each TextScan change measures the 12 seconds from the latest Found
            // state, which shows its banner again; any other state cancels the countdown.
            _foundTimer.Stop();
            if (_doc.TextScan.State == TextScanState.Found) { _foundDismissed = false; _foundTimer.Start(); }
            UpdateBanner();
        }
        else if (e.PropertyName == nameof(EditorDocument.CopiedText))
        {
            UpdateBanner();
        }
        else if (e.PropertyName == nameof(EditorDocument.CopiedNoticeVisible))
        {
            // Turning the notice on restarts the 10-second countdown; turning it off cancels it.
            _copiedTimer.Stop();
            if (_doc.CopiedNoticeVisible) _copiedTimer.Start();
            UpdateBanner();
        }
    }

    /// <summary>
    /// Shows the scan-result / copied banner, rebuilding it only when its content changes (a fresh
    /// banner fades in; selection/property changes don't recreate it).
    /// </summary>
    void UpdateBanner()
    {
        (string Kind, string Text, int Count)? key = null;
        // The copied banner wins while the notice is visible with text. Example: a Found scan of
        // 340 characters gives ("found", "", 340); copying "abc" then gives ("copied", "abc", 0)
        // and replaces it.
        if (_doc.CopiedText is { } copied && _doc.CopiedNoticeVisible)
            key = ("copied", copied, 0);
        else if (_doc.TextScan.State == TextScanState.Found && !_foundDismissed)
            key = ("found", "", _doc.TextScan.CharacterCount);
        // Nullable tuple equality compares all three fields, so an unchanged key leaves the
        // current banner and its fade untouched, while a new count or text counts as a change.
        if (key == _bannerKey) return;
        _bannerKey = key;

        // Clearing before the null check means a null key removes any banner shown.
        _bannerHost.Children.Clear();
        if (key is null) return;

        // The copied banner's second action hides the notice, which returns here through
        // PropertyChanged. The found banner's actions set _foundDismissed and update at once; the
        // first then runs the copy-text callback.
        TextBanner banner = key.Value.Kind == "copied"
            ? TextBanner.Copied(key.Value.Text, () => { if (!_history.IsOpen) _history.Open(); }, () => _doc.CopiedNoticeVisible = false)
            : TextBanner.Found(key.Value.Count,
                () => { _foundDismissed = true; UpdateBanner(); _onCopyText(); },
                () => { _foundDismissed = true; UpdateBanner(); });
        // Only a newly built banner fades in over 0.2 seconds.
        banner.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.2)));
        _bannerHost.Children.Add(banner);
    }

    void SyncToolbar()
    {
        // Buttons outside the dictionary, such as the sticker and face-cover buttons, are not
        // touched here.
        foreach (var (tool, button) in _toolButtons) button.Selected = _doc.Tool == tool;
        _lock.Sticky = _doc.StickyTool;
    }

    // --- Toolbar ---

    System.Windows.UIElement BuildToolbar()
    {
        // Tool groups go left and actions go right; the empty star column in between absorbs the
        // free width.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // ToolButtonFor registers each button as it is created, so this call also fills
        // _toolButtons before the first SyncToolbar.
        var groups = Ui.HStack(10,
            ToolGroup(ToolButtonFor(Tool.Select)),
            ToolGroup(Array.ConvertAll(NumberedTools, t => ToolButtonFor(t))),
            ToolGroup(_stickerButton, new FaceCoverButton(_onCoverFaces)),
            _lock);
        groups.VerticalAlignment = VerticalAlignment.Center;
        var copyTextButton = new IconButton("text-lines", Loc.L("이미지 속 글자를 모두 복사 (Ctrl+Shift+T)"));
        copyTextButton.Click += () => _onCopyText();
        var copyButton = new IconButton("copy", Loc.L("클립보드로 복사 (Ctrl+C 또는 Ctrl+Shift+C)"));
        copyButton.Click += () => _onCopy();
        var saveButton = new IconButton("download", Loc.L("파일로 저장 (Ctrl+S)"));
        saveButton.Click += () => _onSave();
        var actions = Ui.HStack(10, _historyButton, copyTextButton, copyButton, saveButton);
        actions.VerticalAlignment = VerticalAlignment.Center;

        Grid.SetColumn(groups, 0);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(groups);
        grid.Children.Add(actions);
        return grid;
    }

    ToolButton ToolButtonFor(Tool tool)
    {
        // The initial selection is read from the document here; later changes arrive through
        // SyncToolbar.
        var button = new ToolButton(tool.IconName(), selected: _doc.Tool == tool, tool.Title() + " (" + tool.ShortcutHint() + ")");
        button.Click += () => { _doc.Tool = tool; FocusCanvas(); };
        // Indexer assignment overwrites, so a second button for the same tool would leave only the
        // latest one synced.
        _toolButtons[tool] = button;
        return button;
    }

    static Border ToolGroup(params UIElement[] buttons)
    {
        var group = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(4),
            Child = Ui.HStack(2, buttons),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference, so the group background follows changes to the theme resource.
        group.SetResourceReference(Border.BackgroundProperty, "Zc.Brush.Group");
        return group;
    }

    /// <summary>"Tool lock" toggle (default on) — button 44×44.</summary>
    private sealed class LockToggle : ClickableBorder
    {
        readonly DesignIcon _icon;
        /// <summary>
        /// Starts true so the constructor's Refresh shows the on look; the Sticky setter skips
        /// Refresh when the value is unchanged.
        /// </summary>
        bool _sticky = true;

        public LockToggle(Action toggle)
        {
            Width = 44; Height = 44;
            CornerRadius = new CornerRadius(12);
            BorderThickness = new Thickness(1);
            _icon = new DesignIcon { Name = "lock", Size = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Child = _icon;
            Click += toggle;
            Refresh();
        }

        public bool Sticky { get => _sticky; set { if (_sticky == value) return; _sticky = value; Refresh(); } }

        /// <summary>
        /// The on state uses fixed brushes set in code; the off state takes the icon and background
        /// from theme resources.
        /// </summary>
        protected override void Refresh()
        {
            if (_sticky)
            {
                _icon.SetResourceReference(DesignIcon.ForegroundProperty, "Zc.Brush.Indigo");
                Background = new SolidColorBrush(Color.FromArgb(41, 79, 70, 229));
                BorderBrush = new SolidColorBrush(Color.FromArgb(115, 79, 70, 229));
                ToolTip = Loc.L("도구 유지 (켜짐): 하나 그린 뒤에도 같은 도구를 계속 사용. 끄면 하나 그리고 선택 도구로 돌아갑니다. Esc = 선택 도구");
            }
            else
            {
                _icon.SetResourceReference(DesignIcon.ForegroundProperty, "Zc.Brush.SecondaryInk");
                Ui.WithResource(this, BackgroundProperty, "Zc.Brush.Group");
                BorderBrush = Brushes.Transparent;
                ToolTip = Loc.L("도구 유지 (꺼짐): 하나 그린 뒤에도 같은 도구를 계속 사용. 끄면 하나 그리고 선택 도구로 돌아갑니다. Esc = 선택 도구");
            }
        }
    }
}
