/*
 * Builds the settings window's dynamic parts in code and keeps them in step with three shared
 * objects: the capture settings, the hotkey center and the support reminder. The constructor fills
 * the localized labels, builds one recorder row per hotkey action, fills every section once, and
 * only then subscribes to the change events of all three objects. Edits flow out through setter
 * lambdas into the settings, and settings events flow back into the rows, meeting in
 * OnSettingsChanged. Event handlers hop to the UI thread with Dispatcher.Invoke. Global hotkeys
 * are suspended while a recorder is recording.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BrideZo.App.Design;
using BrideZo.App.Platform;
using BrideZo.Core;

namespace BrideZo.App.Views;

/// <summary>
/// 설정 창 — 단축키 → 구분선 → 그밖의 제어 → 구분선 → 후원.
/// 단축키 행 사이의 구분선은 Rectangle 들이다.
/// </summary>
public partial class SettingsWindow : ThemedWindow
{
    /// <summary>
    /// Freezing makes the brush immutable, so this one static instance can be shared by every
    /// window and read from any thread.
    /// </summary>
    private static readonly Brush ErrorBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D)));

    private readonly CaptureSettings _settings;
    private readonly HotKeyCenter _hotKeys;
    private readonly SupportReminder _reminder;
    private readonly Action _onVerifySupport;
    /// <summary>
    /// One entry per hotkey row, in the order the rows were added; the refresh methods walk this
    /// list instead of the visual tree.
    /// </summary>
    private readonly List<RecorderRow> _rows = [];

    public SettingsWindow(
        CaptureSettings settings,
        HotKeyCenter hotKeys,
        SupportReminder reminder,
        Action onVerifySupport)
    {
        _settings = settings;
        _hotKeys = hotKeys;
        _reminder = reminder;
        _onVerifySupport = onVerifySupport;

        InitializeComponent();
        DataContext = settings;
        Title = Loc.L("brideZo 설정");
        // Keeps the 720 design height from running off small screens: a 680 work area gives 640,
        // and the ScrollViewer takes the overflow.
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 40);

        HintTitle.Text = Loc.L("영역 캡처 중에는:");
        SpaceCap.Caps = ["Space"];
        SpaceHint.Text = Loc.L("창 선택");
        ReturnCap.Caps = ["Return"];
        ReturnHint.Text = Loc.L("전체 화면");
        EscCap.Caps = ["Esc"];
        EscHint.Text = Loc.L("취소");
        ChooseFolderButton.Content = Loc.L("폴더 선택…");
        VerifyButton.Content = Loc.L("후원 확인…");
        DonateButton.Content = Loc.L("☕ 후원하기");

        // Every section is filled once before the subscriptions below, so later updates arrive
        // only through the change events.
        BuildShortcutRows();
        RefreshSaveDirectory();
        RefreshAppearance();
        BuildLanguageDropdown();
        RefreshSupport();
        RefreshLaunchAtLogin();

        _settings.PropertyChanged += OnSettingsChanged;
        _reminder.PropertyChanged += OnReminderChanged;
        _hotKeys.Changed += OnHotKeysChanged;
        // The settings, reminder and hotkey center outlive this window, so without unsubscribing
        // they would keep the closed window alive and keep running its handlers.
        Closed += (_, _) =>
        {
            _settings.PropertyChanged -= OnSettingsChanged;
            _reminder.PropertyChanged -= OnReminderChanged;
            _hotKeys.Changed -= OnHotKeysChanged;
        };
        // Re-reads the login item state on every activation, so the switch shows the current state
        // rather than the state when the window opened.
        Activated += (_, _) => RefreshLaunchAtLogin();
    }

    private static Brush Frozen(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }

    // MARK: - 단축키

    private void BuildShortcutRows()
    {
        // Each row gets the current value plus a setter for its own settings property; rows appear
        // in this fixed order.
        AddRow(HotKeyAction.Area, _settings.AreaShortcut, s => _settings.AreaShortcut = s);
        AddRow(HotKeyAction.Window, _settings.WindowShortcut, s => _settings.WindowShortcut = s);
        AddRow(HotKeyAction.FullScreen, _settings.FullScreenShortcut, s => _settings.FullScreenShortcut = s);
        AddRow(HotKeyAction.Clipboard, _settings.ClipboardShortcut, s => _settings.ClipboardShortcut = s);
        // Runs after all rows exist so that any registration failures already reported are shown
        // at once.
        RefreshFailed();
    }

    private void AddRow(HotKeyAction action, GlobalShortcut? current, Action<GlobalShortcut?> assign)
    {
        // Only rows after the first get a hairline above them, so four rows give three separators.
        if (_rows.Count > 0)
        {
            ShortcutRows.Children.Add(new Rectangle { Style = (Style)FindResource("Zc.Style.Hairline") });
        }

        var recorder = new ShortcutRecorder { Shortcut = current };
        // The assignment raises the settings change event, which returns to OnSettingsChanged;
        // that handler finds this recorder already holds the value and leaves it alone.
        recorder.ShortcutChanged += s =>
        {
            assign(s);
            UpdateClearButtons();
        };
        // Suspending while recording keeps an existing hotkey combination from firing a capture
        // while the user is typing it as a new shortcut.
        recorder.RecordingChanged += recording =>
        {
            if (recording)
            {
                _hotKeys.Suspend();
            }
            else
            {
                _hotKeys.Resume();
            }
        };

        var title = new TextBlock
        {
            Text = _hotKeys.Title(action),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference rather than a fixed brush, so the text follows theme changes.
        title.SetResourceReference(TextBlock.ForegroundProperty, "Zc.Brush.Ink");

        var clear = new DesignIcon { Name = "xmark", Size = 10, Foreground = Brushes.White };
        var clearButton = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Margin = new Thickness(10, 0, 0, 0),
            Cursor = Cursors.Hand,
            ToolTip = Loc.L("단축키 지우기"),
            Child = clear,
            Background = Brushes.Transparent,
        };
        clearButton.SetResourceReference(Border.BackgroundProperty, "Zc.Brush.ControlBorder");
        clear.HorizontalAlignment = HorizontalAlignment.Center;
        clear.VerticalAlignment = VerticalAlignment.Center;
        // The recorder is cleared before the setting, so the settings event that follows sees
        // equal values; marking the event handled stops it from bubbling to parent elements.
        clearButton.MouseLeftButtonUp += (_, e) =>
        {
            recorder.Shortcut = null;
            assign(null);
            UpdateClearButtons();
            e.Handled = true;
        };

        // The title takes the spare width, while the recorder and the clear button keep their
        // natural sizes.
        var row = new Grid { Margin = new Thickness(0, 10, 0, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(recorder, 1);
        Grid.SetColumn(clearButton, 2);
        row.Children.Add(title);
        row.Children.Add(recorder);
        row.Children.Add(clearButton);

        // Starts collapsed; RefreshFailed shows it only for actions whose registration failed.
        var failed = new TextBlock
        {
            Text = Loc.L("등록하지 못했습니다. 다른 앱이 쓰고 있거나 다른 항목과 겹칩니다."),
            FontSize = 12,
            Foreground = ErrorBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Visibility = Visibility.Collapsed,
        };

        var panel = new StackPanel();
        panel.Children.Add(row);
        panel.Children.Add(failed);
        ShortcutRows.Children.Add(panel);

        _rows.Add(new RecorderRow(action, recorder, failed, clearButton));
        // Runs after every added row so that the new row's clear button starts hidden when it has
        // no shortcut.
        UpdateClearButtons();
    }

    /// <summary>단축키가 지정된 행에만 지우기 버튼을 보인다.</summary>
    private void UpdateClearButtons()
    {
        foreach (var row in _rows)
        {
            // Hidden rather than Collapsed keeps the 22-pixel slot, so the recorders stay lined up
            // whether or not a row has a shortcut.
            row.Clear.Visibility = row.Recorder.Shortcut != null ? Visibility.Visible : Visibility.Hidden;
        }
    }

    private void RefreshFailed()
    {
        foreach (var row in _rows)
        {
            // Collapsed removes the message's space entirely when the action registered fine.
            row.Failed.Visibility = _hotKeys.Failed.Contains(row.Action)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Invoke is synchronous: the thread raising Changed waits until RefreshFailed has finished.
    /// </summary>
    private void OnHotKeysChanged()
    {
        // UI 스레드로 옮긴다.
        Dispatcher.Invoke(RefreshFailed);
    }

    // MARK: - 값 갱신

    private GlobalShortcut? SettingFor(HotKeyAction action) => action switch
    {
        HotKeyAction.Area => _settings.AreaShortcut,
        HotKeyAction.Window => _settings.WindowShortcut,
        HotKeyAction.FullScreen => _settings.FullScreenShortcut,
        _ => _settings.ClipboardShortcut,
    };

    /// <summary>
    /// Every recorder is resynced on any property change, whatever its name, and rows whose value
    /// already matches are skipped.
    /// </summary>
    private void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            foreach (var row in _rows)
            {
                var current = SettingFor(row.Action);
                if (!Equals(row.Recorder.Shortcut, current))
                {
                    row.Recorder.Shortcut = current;
                }
            }
            UpdateClearButtons();

            // A null property name means that all properties changed, so both sections are
            // refreshed.
            if (e.PropertyName is null or nameof(CaptureSettings.SaveDirectory))
            {
                RefreshSaveDirectory();
            }
            if (e.PropertyName is null or nameof(CaptureSettings.AppearanceMode))
            {
                RefreshAppearance();
            }
        });
    }

    private void OnReminderChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Dispatcher.Invoke(RefreshSupport);
    }

    /// <summary>저장 폴더가 없으면 그 사실을 보여 준다 — 조용히 없는 것처럼 처리하지 않는다.</summary>
    private void RefreshSaveDirectory()
    {
        var dir = _settings.SaveDirectory;
        // A missing folder is shown as red text, and the tooltip becomes null, which removes it.
        SaveDirText.Text = dir ?? Loc.L("저장 폴더 없음");
        if (dir is null)
        {
            SaveDirText.Foreground = ErrorBrush;
        }
        else
        {
            // Replaces the red local value set earlier once a folder exists again.
            SaveDirText.SetResourceReference(TextBlock.ForegroundProperty, "Zc.Brush.SecondaryInk");
        }
        SaveDirText.ToolTip = dir;
    }

    // MARK: - 동작

    private void OnChooseFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Loc.L("선택") };
        var initial = _settings.SaveDirectory;
        // A folder that was deleted is not used as the start location; the dialog falls back to
        // its own default.
        if (initial != null && System.IO.Directory.Exists(initial))
        {
            dialog.InitialDirectory = initial;
        }
        // Only an explicit true with a non-empty path counts, so cancelling keeps the old folder;
        // the assignment then refreshes the label through OnSettingsChanged.
        if (dialog.ShowDialog(this) == true && !string.IsNullOrEmpty(dialog.FolderName))
        {
            _settings.SaveDirectory = dialog.FolderName;
        }
    }

    private void RefreshLaunchAtLogin()
    {
        LaunchSwitch.IsChecked = LoginItem.IsEnabled;
    }

    private void OnLaunchAtLoginClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The click has already toggled IsChecked, so its new value is written through, and
            // the write may throw.
            LoginItem.IsEnabled = LaunchSwitch.IsChecked == true;
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "brideZo", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        RefreshLaunchAtLogin();  // 저장에 실패해도 스위치는 실제 값을 보여야 한다
    }

    private void RefreshAppearance()
    {
        // Rebuilds the whole list with one item per enum value and only the current mode marked;
        // picking a mode sets the setting, whose change event calls this method again to move the
        // mark.
        AppearanceSegmented.Items = Enum.GetValues<AppearanceMode>()
            .Select(mode => new SegmentItem(
                mode.Title(),
                _settings.AppearanceMode == mode,
                () => _settings.AppearanceMode = mode))
            .ToList();
    }

    private void BuildLanguageDropdown()
    {
        // The system language is resolved once, when the dropdown is built.
        var system = AppLanguage.ResolvedSystem();
        var options = new List<DropdownOption>();
        foreach (var language in AppLanguage.All)
        {
            var nativeName = language.NativeName;
            // A null native name marks the follow-the-system entry, which gets a localized label
            // and the resolved system language's name, or an empty string when that is null too.
            if (nativeName == null)
            {
                options.Add(new DropdownOption(language, Loc.L("시스템 언어"), null, system.NativeName ?? ""));
            }
            else
            {
                options.Add(new DropdownOption(language, nativeName, null, null));
            }
        }
        LanguageDropdown.Options = options;
        LanguageDropdown.SelectedValue = _settings.Language;
        LanguageDropdown.Selected += value =>
        {
            if (value is AppLanguage language)
            {
                ChangeLanguage(language);
            }
        };
    }

    private void ChangeLanguage(AppLanguage language)
    {
        // Picking the language that is already set does nothing, so no restart prompt appears.
        if (language.Equals(_settings.Language))
        {
            return;
        }
        // The choice is saved before asking, so answering later still applies it at the next
        // launch.
        _settings.Language = language;

        // 언어는 시작할 때 읽으므로 바로 다시 시작할지 묻는다.
        if (AskRestart())
        {
            Relaunch.Now();
        }
    }

    /// <summary>
    /// 언어를 바꾼 뒤 지금 다시 시작할지 묻는 대화상자. 다시 시작을 고르면 true.
    /// </summary>
    private bool AskRestart()
    {
        // Only the confirm button sets this, so closing with Esc, the cancel button or the title
        // bar leaves false.
        var restart = false;
        var dialog = new ThemedWindow
        {
            Title = "brideZo",
            Owner = this,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            MinWidth = 340,
        };

        var title = new TextBlock
        {
            Text = Loc.L("언어를 바꾸려면 다시 시작해야 합니다"),
            FontSize = 14,
            FontWeight = FontWeights.Bold,
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "Zc.Brush.Ink");

        var body = new TextBlock
        {
            Text = Loc.L("brideZo를 지금 다시 시작할까요?"),
            FontSize = 13,
            Margin = new Thickness(0, 6, 0, 0),
        };
        body.SetResourceReference(TextBlock.ForegroundProperty, "Zc.Brush.SecondaryInk");

        // IsDefault lets Enter confirm, and the cancel button's IsCancel lets Esc close the
        // dialog.
        var confirm = new Button { Content = Loc.L("다시 시작"), IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        confirm.SetResourceReference(FrameworkElement.StyleProperty, "Zc.Style.PrimaryButton");

        var cancel = new Button { Content = Loc.L("나중에"), IsCancel = true, MinWidth = 90 };
        cancel.SetResourceReference(FrameworkElement.StyleProperty, "Zc.Style.Button");

        confirm.Click += (_, _) =>
        {
            restart = true;
            dialog.Close();
        };
        cancel.Click += (_, _) => dialog.Close();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        buttons.Children.Add(confirm);
        buttons.Children.Add(cancel);

        var stack = new StackPanel { Margin = new Thickness(22) };
        stack.Children.Add(title);
        stack.Children.Add(body);
        stack.Children.Add(buttons);
        dialog.Content = stack;

        // ShowDialog blocks until the dialog closes, so the flag read next holds the final choice.
        dialog.ShowDialog();
        return restart;
    }

    /// <summary>후원 표시는 요청 횟수가 아니라 후원 여부로만 달라진다.</summary>
    private void RefreshSupport()
    {
        var verified = _reminder.IsSupporter;
        SupportText.Text = verified
            ? Loc.L("후원해 주셔서 감사합니다 ☕ 후원 안내는 나타나지 않습니다.")
            : Loc.L("brideZo가 도움이 됐다면 커피 한 잔 어떠세요? 모든 기능은 후원과 상관없이 쓸 수 있습니다.");
        // The text is always set, and visibility alone decides whether it shows.
        SupportWatermarkText.Text = Loc.L("후원하면 캡처에 들어가는 워터마크가 사라집니다.");
        SupportWatermarkText.Visibility = verified ? Visibility.Collapsed : Visibility.Visible;
        VerifyButton.Visibility = verified ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The caller's action does the verifying; if it changes the reminder, the reminder's change
    /// event refreshes this section.
    /// </summary>
    private void OnVerifyClick(object sender, RoutedEventArgs e) => _onVerifySupport();

    private void OnDonateClick(object sender, RoutedEventArgs e) => Support.Open();

    /// <param name="Failed">등록 실패 표시.</param>
    /// <param name="Clear">지우기 버튼.</param>
    private sealed record RecorderRow(
        HotKeyAction Action,
        ShortcutRecorder Recorder,
        TextBlock Failed,
        Border Clear);
}
