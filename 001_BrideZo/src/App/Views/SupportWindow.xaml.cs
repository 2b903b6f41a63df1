/*
 * Shows a donation reminder that can only close once a one-second countdown reaches zero or the
 * user is confirmed as a supporter. CanClose is the single gate, checked by the close button, the
 * Close command, OnClosing and the system-menu Close item. The constructor only sets up the
 * countdown; the timer runs after Start, which the controller calls on every Show. Tick and Verify
 * change state fields and then call Refresh, which rebuilds every text, colour and enabled flag
 * from them.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BrideZo.App.Design;
using BrideZo.Core;
using Brushes = System.Windows.Media.Brushes;

namespace BrideZo.App.Views;

public partial class SupportWindow : ThemedWindow
{
    private static readonly System.Windows.Media.Brush ErrorBrush =
        Frozen(System.Windows.Media.Color.FromRgb(0xE5, 0x48, 0x4D));

    private static readonly System.Windows.Media.Brush OkBrush =
        Frozen(System.Windows.Media.Color.FromRgb(0x1F, 0x9D, 0x55));

    private readonly SupportReminder _reminder;
    private readonly int _total;
    private int _remaining;
    private bool _verified;
    private bool _checking;
    private bool _messageIsError;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private string _message = "";

    public bool CanClose => _remaining <= 0 || _verified;

    public SupportWindow(int countdown, SupportReminder reminder)
    {
        _reminder = reminder;
        // Negative countdowns become 0, which hides the progress bar and allows closing at once.
        _total = Math.Max(0, countdown);
        _remaining = _total;
        // A known supporter starts with nothing remaining, so CanClose is true and Start never
        // runs the timer.
        _verified = reminder.IsSupporter;
        if (_verified) _remaining = 0;

        InitializeComponent();
        Title = Loc.L("brideZo 후원");
        _timer.Tick += (_, _) => Tick();
        ProgressBar.Visibility = _total > 0 ? Visibility.Visible : Visibility.Collapsed;
        ProgressScale.ScaleX = Fraction();
        // The window handle does not exist during the constructor, so UpdateCloseButton returns
        // early there. This call sets the system-menu Close once the handle exists.
        SourceInitialized += (_, _) => UpdateCloseButton();
        Closed += (_, _) => _timer.Stop();
        Refresh();
    }

    private static System.Windows.Media.Brush Frozen(System.Windows.Media.Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>열림을 카운트다운 시작 시각으로 삼는다(자동은 이때 살아나므로).</summary>
    public void Start()
    {
        // The IsEnabled check keeps repeated Show calls from restarting the timer. Nothing starts
        // once the countdown is over.
        if (_remaining > 0 && !_timer.IsEnabled) _timer.Start();
    }

    /// <summary>
    /// Share of the countdown left, or 0 when there was none. For a 10-second countdown with 7
    /// left, it returns 0.7.
    /// </summary>
    private double Fraction() => _total == 0 ? 0 : (double)_remaining / _total;

    private void Tick()
    {
        // Each tick animates the bar to the new fraction over one second. A 10-second countdown
        // shrinks by a tenth per tick and stops at 0.
        _remaining--;
        ProgressScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(Math.Max(0, Fraction()), TimeSpan.FromSeconds(1)));
        if (_remaining <= 0) _timer.Stop();
        Refresh();
    }

    private void Refresh()
    {
        TitleText.Text = _verified ? Loc.L("후원해 주셔서 감사합니다") : Loc.L("brideZo가 마음에 드셨나요?");
        BodyText.Text = _verified
            ? Loc.L("덕분에 계속 만들 수 있어요. 앞으로 이 안내는 나타나지 않습니다.")
            : Loc.L("brideZo는 모든 기능을 무료로 쓸 수 있어요.\n도움이 됐다면 커피 한 잔으로 응원해 주세요.");
        // 확인되면 후원 페이지로 보낼 일이 없다 — 안내문·배지·버튼을 함께 내려, 오래 켜진 창에서도 잔존 경로를 남기지 않는다.
        WatermarkText.Visibility = _verified ? Visibility.Collapsed : Visibility.Visible;
        DonatePanel.Visibility = _verified ? Visibility.Collapsed : Visibility.Visible;
        MessageText.Text = _message;
        MessageText.Foreground = _messageIsError ? ErrorBrush : OkBrush;
        MessageText.Visibility = _message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        VerifyButton.Content = _checking ? Loc.L("확인 중…") : Loc.L("확인");
        VerifyButton.IsEnabled = !_checking && EmailBox.Text.Trim().Length > 0;
        EmailBox.IsEnabled = !_checking;
        // While counting, the remaining seconds go to Loc.L for the label and the button stays
        // disabled.
        CloseButton.Content = CanClose ? Loc.L("닫기") : Loc.L("닫기 (%lld초 후)", _remaining);
        CloseButton.IsEnabled = CanClose;
        UpdateCloseButton();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling here covers every close path, Alt+F4 included, until CanClose is true.
        if (!CanClose) e.Cancel = true;
        base.OnClosing(e);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        if (CanClose) Close();
    }

    private void OnCloseCommand(object sender, ExecutedRoutedEventArgs e)
    {
        if (CanClose) Close();
    }

    /// <summary>시스템 메뉴의 닫기도 같은 기준을 따른다(Alt+F4 포함).</summary>
    private void UpdateCloseButton()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        var menu = NativeMethods.GetSystemMenu(hwnd, false);
        if (menu == IntPtr.Zero) return;
        NativeMethods.EnableMenuItem(
            menu, NativeMethods.SC_CLOSE, NativeMethods.MF_BYCOMMAND | (CanClose ? NativeMethods.MF_ENABLED : NativeMethods.MF_GRAYED));
    }

    private void OnDonateClick(object sender, RoutedEventArgs e)
        => BrideZo.App.Platform.Support.Open();

    private void OnEmailChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The hint shows only for an empty box, while the button needs non-blank trimmed text.
        // Typing only spaces hides the hint but leaves the button off.
        EmailHint.Visibility = EmailBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        VerifyButton.IsEnabled = !_checking && EmailBox.Text.Trim().Length > 0;
    }

    private void OnEmailKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter || e.Key == Key.Return) { e.Handled = true; Verify(); }
    }

    private void OnVerifyClick(object sender, RoutedEventArgs e) => Verify();

    private async void Verify()
    {
        var email = EmailBox.Text.Trim();
        // _checking blocks a second check from Enter or a click while one is awaiting. The
        // following Refresh disables the box and button and clears the old message.
        if (email.Length == 0 || _checking) return;
        _checking = true;
        _message = "";
        Refresh();

        SupporterCheckResult result;
        try
        {
            // Malformed addresses fail locally without a request, and any exception from the check
            // counts as Unavailable.
            result = DonorCheck.IsPlausibleEmail(email)
                ? await DonorCheck.CheckAsync(email)
                : SupporterCheckResult.InvalidEmail;
        }
        catch (Exception)
        {
            result = SupporterCheckResult.Unavailable;
        }

        _checking = false;
        switch (result)
        {
            case SupporterCheckResult.Supporter:
                _reminder.MarkSupporter();
                _verified = true;
                _remaining = 0;
                _timer.Stop();
                // The running animation must be removed first, or it keeps overriding the ScaleX
                // value set next.
                ProgressScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                ProgressScale.ScaleX = 0;
                // Clearing the box also runs OnEmailChanged, which shows the hint again and
                // disables the button.
                EmailBox.Text = "";
                _message = Loc.L("후원이 확인되었습니다. 감사합니다 ☕");
                _messageIsError = false;
                break;
            case SupporterCheckResult.NotSupporter:
                _message = Loc.L("이 이메일의 후원 내역을 찾지 못했습니다. BMC에서 후원할 때 쓴 이메일인지 확인해 주세요. 방금 후원했다면 잠시 뒤 다시 시도하세요.");
                _messageIsError = true;
                break;
            case SupporterCheckResult.InvalidEmail:
                _message = Loc.L("이메일 형식을 확인해 주세요.");
                _messageIsError = true;
                break;
            case SupporterCheckResult.RateLimited:
                _message = Loc.L("시도가 너무 많습니다. 잠시 후 다시 해 주세요.");
                _messageIsError = true;
                break;
            // Unavailable and any other result share this message.
            default:
                _message = Loc.L("후원 확인 서버에 연결하지 못했습니다. 네트워크를 확인한 뒤 다시 시도해 주세요.");
                _messageIsError = true;
                break;
        }

        Refresh();
    }

    private static class NativeMethods
    {
        /// <summary>
        /// With MF_BYCOMMAND, EnableMenuItem treats SC_CLOSE as a command id rather than a
        /// position.
        /// </summary>
        public const uint SC_CLOSE = 0xF060;
        public const uint MF_BYCOMMAND = 0x00000000;
        public const uint MF_ENABLED = 0x00000000;
        public const uint MF_GRAYED = 0x00000001;

        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        public static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);
    }
}

/// <summary>
/// Keeps at most one SupportWindow. Show reuses an open window and builds a new one only after the
/// previous one has closed.
/// </summary>
public sealed class SupportWindowController
{
    private readonly int _countdown;
    private readonly SupportReminder _reminder;
    private SupportWindow? _window;

    /// <summary>창이 닫힌 직후에 부른다.</summary>
    public Action? OnClose { get; set; }

    public SupportWindowController(int countdown, SupportReminder reminder)
    {
        _countdown = countdown;
        _reminder = reminder;
    }

    public void Show()
    {
        if (_window is null)
        {
            _window = new SupportWindow(_countdown, _reminder);
            // _window is cleared before OnClose runs, so a Show called from OnClose opens a fresh
            // window.
            _window.Closed += (_, _) =>
            {
                _window = null;
                OnClose?.Invoke();
            };
        }

        // 닫기 안내는 창이 실제로 열린 시각부터 센다.
        _window.Start();
        _window.Show();
        // A minimized window is restored so that Activate brings it into view.
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }
}
