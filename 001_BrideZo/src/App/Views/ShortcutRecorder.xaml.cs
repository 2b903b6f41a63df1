/*
 * Records a global shortcut by click-to-toggle. A click starts recording, and the next
 * non-modifier key pressed with at least one modifier becomes a GlobalShortcut shown as key caps.
 * Shortcut is a two-way dependency property whose change callback redraws, so bound updates and
 * Commit both go through Refresh. Recording ends on a second click, Escape, focus loss, unloading
 * or a committed key. The guards in StartRecording and StopRecording make each transition raise
 * RecordingChanged exactly once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrideZo.App.Design;
using BrideZo.Core;
using Shape = System.Windows.Shapes.Shape;
using UserControl = System.Windows.Controls.UserControl;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Cursors = System.Windows.Input.Cursors;

namespace BrideZo.App.Views;

/// <summary>
/// 전역 단축키 입력 칸.
/// </summary>
public sealed class ShortcutRecorder : UserControl
{
    private readonly System.Windows.Shapes.Rectangle _box;
    /// <summary>
    /// _label and _caps overlap in one grid cell, and every Refresh branch shows exactly one of
    /// them.
    /// </summary>
    private readonly TextBlock _label;
    private readonly KeyCaps _caps;

    /// <summary>
    /// The null default means no shortcut. The callback ignores old and new values and calls
    /// Refresh, which reads Shortcut and IsRecording afresh.
    /// </summary>
    public static readonly DependencyProperty ShortcutProperty = DependencyProperty.Register(
        nameof(Shortcut), typeof(GlobalShortcut), typeof(ShortcutRecorder),
        new FrameworkPropertyMetadata(null,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((ShortcutRecorder)d).Refresh()));

    public GlobalShortcut? Shortcut
    {
        get => (GlobalShortcut?)GetValue(ShortcutProperty);
        set => SetValue(ShortcutProperty, value);
    }

    public event Action<GlobalShortcut?>? ShortcutChanged;
    public event Action<bool>? RecordingChanged;
    public bool IsRecording { get; private set; }

    public ShortcutRecorder()
    {
        _box = new System.Windows.Shapes.Rectangle { RadiusX = 10d, RadiusY = 10d };
        _label = new TextBlock { FontSize = 13d, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        _caps = new KeyCaps { HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };

        Width = 178d;
        Height = 38d;
        // Key events only arrive while the control holds keyboard focus, so it must be focusable.
        Focusable = true;
        IsTabStop = true;
        FocusVisualStyle = null;
        Cursor = Cursors.Hand;
        // A non-null transparent background makes the whole box receive clicks, not only the drawn
        // parts.
        Background = System.Windows.Media.Brushes.Transparent;
        _box.SetResourceReference(Shape.FillProperty, "Zc.Brush.Card");

        var grid = new Grid();
        grid.Children.Add(_box);
        grid.Children.Add(_label);
        grid.Children.Add(_caps);
        Content = grid;
        // Stopping on unload keeps IsRecording from staying true and tells RecordingChanged
        // listeners that recording ended.
        Unloaded += (_, _) =>
        {
            StopRecording();
        };
        Refresh();
    }

    private void Refresh()
    {
        var shortcut = Shortcut;
        if (IsRecording)
        {
            _label.Text = Loc.L("키를 누르세요…");
            _label.SetResourceReference(TextBlock.ForegroundProperty, "Zc.Brush.Indigo");
            _label.Visibility = Visibility.Visible;
            _caps.Visibility = Visibility.Collapsed;
            _box.SetResourceReference(Shape.StrokeProperty, "Zc.Brush.Indigo");
            _box.StrokeThickness = 2;
            _box.StrokeDashArray = null;
        }
        else if (shortcut is not null)
        {
            _caps.Caps = shortcut.KeyCaps;
            _caps.Visibility = Visibility.Visible;
            _label.Visibility = Visibility.Collapsed;
            _box.SetResourceReference(Shape.StrokeProperty, "Zc.Brush.Line");
            _box.StrokeThickness = 1.2;
            _box.StrokeDashArray = null;
        }
        else
        {
            _label.Text = Loc.L("지정 안 함");
            _label.SetResourceReference(TextBlock.ForegroundProperty, "Zc.Brush.SecondaryInk");
            _label.Visibility = Visibility.Visible;
            _caps.Visibility = Visibility.Collapsed;
            _box.SetResourceReference(Shape.StrokeProperty, "Zc.Brush.Dashed");
            _box.StrokeThickness = 1.2;
            _box.StrokeDashArray = new System.Windows.Media.DoubleCollection { 4.166666666666667, 3.3333333333333335 };
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Focus is taken before recording starts so the following keys arrive here. If focus later
        // moves away, OnLostKeyboardFocus ends recording.
        Focus();
        if (IsRecording) StopRecording(); else StartRecording(); // 토글 — 녹화 중 재클릭은 종료
        e.Handled = true;
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        // 포커스를 잃으면 녹화 종료.
        StopRecording();
    }

    private void StartRecording()
    {
        if (IsRecording) return;
        IsRecording = true;
        Refresh();
        RecordingChanged?.Invoke(true);
    }

    private void StopRecording()
    {
        if (!IsRecording) return;
        IsRecording = false;
        Refresh();
        RecordingChanged?.Invoke(false);
    }

    private void Commit(GlobalShortcut? shortcut)
    {
        // Setting Shortcut first redraws while still recording. StopRecording then redraws into
        // the caps or empty view, so ShortcutChanged fires before RecordingChanged(false).
        Shortcut = shortcut;
        ShortcutChanged?.Invoke(shortcut);
        StopRecording();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (!IsRecording) { base.OnPreviewKeyDown(e); return; }
        // 단축키가 실제로 의미하는 큰 문자는 시스템·IME 입력 주체에 따라 e.Key에서 나오지 않기도 한다(특히 한글 IME).
        // 그래서 Key를 단일 출처로 보지 않는다: KeyDown 이벤트의 실제 소스(System/Ime/DeadChar processed key)를 훨씬 먼저
        // 채택해, 보여 주는 이름·저장하는 키·실제 등록되는 키가 동일한 '해석된' 키 하나에서 나오게 한다.
        var key = e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed => e.ImeProcessedKey,
            Key.DeadCharProcessed => e.DeadCharProcessedKey,
            _ => e.Key,
        };
        // Every key is marked handled while recording, ignored ones and Tab included, so focus
        // cannot move by keyboard.
        e.Handled = true;
        // Bare modifiers are skipped so the user can hold Ctrl, Alt, Shift or Win before pressing
        // the main key.
        if (key == Key.None || key is Key.LeftShift or Key.RightShift or
            Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
            return;
        var modifiers = System.Windows.Input.Keyboard.Modifiers;
        // Modifiers are packed as Alt 1, Ctrl 2, Shift 4, Win 8. For example, Ctrl+Shift+S gives
        // 2|4 = 6 and becomes GlobalShortcut(vk of S, 6).
        uint mask = 0u;
        if (modifiers.HasFlag(ModifierKeys.Control)) mask |= 2u;
        if (modifiers.HasFlag(ModifierKeys.Alt)) mask |= 1u;
        if (modifiers.HasFlag(ModifierKeys.Shift)) mask |= 4u;
        if (modifiers.HasFlag(ModifierKeys.Windows)) mask |= 8u;

        // With no modifier held, Escape cancels unchanged, Backspace or Delete clears to null, and
        // any other key beeps while recording continues.
        if (mask == 0u && key == Key.Escape) { StopRecording(); return; }
        if (mask == 0u && key is Key.Back or Key.Delete) { Commit(null); return; }
        if (mask == 0u) { System.Media.SystemSounds.Beep.Play(); return; }

        var vk = KeyInterop.VirtualKeyFromKey(key);
        // A key with no virtual-key code is dropped silently and recording goes on.
        if (vk == 0) return;
        var candidate = new GlobalShortcut(vk, mask);
        // A rejected combination beeps and stays in recording so the user can try another.
        if (!candidate.IsValidGlobalShortcut) { System.Media.SystemSounds.Beep.Play(); return; }
        Commit(candidate);
    }

    protected override void OnPreviewKeyUp(KeyEventArgs e)
    {
        // Key-ups are swallowed while recording to match the swallowed key-downs.
        if (IsRecording) e.Handled = true; // KeyUp 은 기본 체인으로 보내지 않는다.
        base.OnPreviewKeyUp(e);
    }
}
