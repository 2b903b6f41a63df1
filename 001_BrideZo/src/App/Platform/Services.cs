/*
 * Registers the four capture shortcuts from CaptureSettings as system-wide hot keys on a hidden
 * message-only window. It registers them again whenever a shortcut setting changes and reports
 * which actions could not be registered. Hot key presses reach the handler through the dispatcher
 * that created the center. Suspend and Resume nest, so shortcuts stay off until every Suspend has
 * been matched. Sign-in autostart is kept in the per-user Run and StartupApproved registry keys
 * plus a small JSON marker under the app data folder; other helpers relaunch the executable or
 * open the support page.
 */
using System.Windows;
using System.Windows.Interop;
using BrideZo.Core;
using Microsoft.Win32;

namespace BrideZo.App.Platform;

// 전역 단축키 센터 - Win32 `RegisterHotKey` + hotkey 메시지 루프
public sealed class HotKeyCenter : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// Parenting the HwndSource to HWND_MESSAGE makes it a message-only window that is never shown
    /// and only receives messages such as WM_HOTKEY.
    /// </summary>
    private static readonly nint HWND_MESSAGE = new(-3);

    private readonly CaptureSettings settings;
    private readonly Action<HotKeyAction> handler;
    /// <summary>
    /// Captures the constructing thread's dispatcher, so the center must be created on the UI
    /// thread; deferred reloads and handler calls are both posted to it.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    private readonly HwndSource source;
    /// <summary>
    /// Actions that currently hold a registration on source.Handle; UnregisterAll releases only the
    /// ids in this set.
    /// </summary>
    private readonly HashSet<HotKeyAction> registered = new();
    /// <summary>
    /// Reload replaces this set rather than mutating it, so a reference taken earlier from Failed
    /// keeps the older result.
    /// </summary>
    private HashSet<HotKeyAction> failed = new();
    /// <summary>
    /// Depth of nested Suspend calls; registration stays off while this is above zero.
    /// </summary>
    private int suspendCount;
    /// <summary>
    /// Collapses several setting notifications raised in a row into a single posted Reload.
    /// </summary>
    private bool reloadPending;
    private bool disposed;

    public HotKeyCenter(CaptureSettings settings, Action<HotKeyAction> onAction)
    {
        this.settings = settings;
        handler = onAction;
        // message-only 창 - 전역 단축키 이벤트만 받는다
        source = new HwndSource(new HwndSourceParameters("brideZo.HotKeys") { ParentWindow = HWND_MESSAGE, WindowStyle = 0, Width = 0, Height = 0 });
        source.AddHook(WndProc);
        settings.PropertyChanged += OnSettingsChanged;
        // Changed fires here only if some action already fails, because failed starts empty and an
        // empty result compares equal.
        Reload();
    }

    // SHOULD-1: 등록 실패한 작업(중복 입력 등)
    public IReadOnlySet<HotKeyAction> Failed => failed;
    public event Action? Changed;

    public string Title(HotKeyAction action) => action.Title();

    /// <summary>
    /// Any action not listed yields null, and Reload skips null shortcuts without reporting them as
    /// failed.
    /// </summary>
    public GlobalShortcut? ShortcutFor(HotKeyAction action) => action switch
    {
        HotKeyAction.Area => settings.AreaShortcut,
        HotKeyAction.Window => settings.WindowShortcut,
        HotKeyAction.FullScreen => settings.FullScreenShortcut,
        HotKeyAction.Clipboard => settings.ClipboardShortcut,
        _ => null
    };

    // 설정을 다시 읽어 단축키를 (수정된) 조합으로 등록한다
    public void Reload()
    {
        if (disposed) return;
        // Releases every old binding first, so a changed combination never stays bound to its
        // previous keys; while suspended, Reload stops here and leaves failed untouched.
        UnregisterAll();
        if (suspendCount > 0) return;
        // 중복 조합은 하나만 등록 - 나머지는 실패로 보고
        var newFailed = new HashSet<HotKeyAction>();
        var used = new HashSet<GlobalShortcut>();
        // Iteration order decides duplicates: if two actions share one combination, the one
        // earlier in HotKeyActionExtensions.All is registered and the later one is reported
        // failed. Matching relies on how GlobalShortcut defines equality.
        foreach (var action in HotKeyActionExtensions.All)
        {
            var shortcut = ShortcutFor(action);
            if (shortcut == null || !shortcut.IsValidGlobalShortcut) continue;
            if (!used.Add(shortcut)) { newFailed.Add(action); continue; }
            // MOD_NOREPEAT keeps a held combination from producing repeated WM_HOTKEY messages; a
            // false return, such as for a combination another program already holds, marks the
            // action failed.
            if (RegisterHotKey(source.Handle, Id(action), shortcut.Modifiers | MOD_NOREPEAT, (uint)shortcut.VirtualKey))
                registered.Add(action);
            else
                newFailed.Add(action);
        }
        // Listeners are notified only when the failing set actually differs, not on every reload.
        if (!newFailed.SetEquals(failed))
        {
            failed = newFailed;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Two Suspend calls followed by one Resume keep shortcuts off; the second Resume registers
    /// them again, and a Resume at zero does nothing.
    /// </summary>
    public void Suspend() { suspendCount++; UnregisterAll(); }
    public void Resume() { if (suspendCount > 0) { suspendCount--; if (suspendCount == 0) Reload(); } }

    private void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // A null or empty property name means every property may have changed, so it is
            // treated like a shortcut change; any other property returns without a reload.
            case null:
            case "":
            case nameof(CaptureSettings.AreaShortcut):
            case nameof(CaptureSettings.WindowShortcut):
            case nameof(CaptureSettings.FullScreenShortcut):
            case nameof(CaptureSettings.ClipboardShortcut):
                break;
            default:
                return;
        }
        if (reloadPending) return;
        // The flag is cleared inside the posted callback before Reload runs, so a change arriving
        // during that Reload schedules one more pass.
        reloadPending = true;
        // 값 변경 통지는 속성 변경 도중 발생한다 - 다음 마이크로태스크에서 한 번만 다시 등록한다.
        dispatcher.BeginInvoke(new Action(() => { reloadPending = false; Reload(); }));
    }

    private void UnregisterAll()
    {
        foreach (var action in registered)
            UnregisterHotKey(source.Handle, Id(action));
        registered.Clear();
    }

    /// <summary>
    /// Base plus the enum value gives each action a distinct id on this window; WndProc maps wParam
    /// back by comparing against these ids.
    /// </summary>
    private static int Id(HotKeyAction action) => 0x5A00 + (int)action;

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Messages other than WM_HOTKEY are left unhandled for default processing.
        if (msg != WM_HOTKEY) return nint.Zero;
        handled = true;
        var id = wParam.ToInt32();
        foreach (var action in registered)
        {
            if (Id(action) != id) continue;
            var captured = action;
            // The handler is posted rather than run inside the window procedure, and disposal and
            // suspension are checked again when it runs, because either can happen between posting
            // and running.
            dispatcher.BeginInvoke(new Action(() => { if (!disposed && suspendCount == 0) handler(captured); }));
            break;
        }
        return nint.Zero;
    }

    public void Dispose()
    {
        if (disposed) return;
        // Unregisters while source.Handle is still valid; setting disposed afterwards also stops
        // any posted reloads and hot key callbacks still queued.
        UnregisterAll();
        disposed = true;
        settings.PropertyChanged -= OnSettingsChanged;
        source.RemoveHook(WndProc);
        source.Dispose();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
}

// 로그인 시 자동 실행 - 추가 권한 없는 사용자별 `Run` 레지스트리 키를 쓴다.
public static class LoginItem
{
    // 자동 실행으로 뜬 인스턴스임을 표시하는 인수 - 이때는 창을 만들지 않는다
    public const string AutostartArgument = "--autostart";

    private const string ValueName = "brideZo";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>
    /// Reports enabled only when a Run value exists and Startup Apps has not switched it off; the
    /// setter forwards to Set, so read the property back to learn the outcome.
    /// </summary>
    public static bool IsEnabled { get => IsRegistered() && !IsDisabledByUser(); set => Set(value); }

    // 실제 반영된 상태를 돌려준다 - 실패(이런 배포 실행 등)면 false
    public static bool Set(bool enabled)
    {
        try
        {
            if (enabled)
            {
                // 단일 파일로 배포해도 ProcessPath는 brideZo.exe다.
                var exe = Environment.ProcessPath;
                // Registers only when the running executable's name matches ValueName ignoring
                // case; otherwise it returns false without touching the registry.
                if (string.IsNullOrEmpty(exe) || !string.Equals(
                        System.IO.Path.GetFileNameWithoutExtension(exe), ValueName, StringComparison.OrdinalIgnoreCase))
                    return false;     // dotnet으로 띄운 개발 실행은 등록하지 않는다

                using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath)!;
                // The path is quoted so spaces survive, and AutostartArgument is appended so
                // LaunchedAtLogin recognises the sign-in launch.
                key.SetValue(ValueName, $"\"{exe}\" {AutostartArgument}", RegistryValueKind.String);
                // 등록할 때 이전에 끈 기록을 되돌린다 - 이중 상태 방지
                using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKeyPath, writable: true);
                approved?.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            else
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true))
                    key?.DeleteValue(ValueName, throwOnMissingValue: false);
                // 도구의 Run 정의를 지우면 설정 > 시작 앱에 stale 항목이 남지 않도록 같은 이름의
                // StartupApproved 상태도 함께 정리한다. 같은 도구의 다른 실행 파일에 대한 소유권은
                // 표준 Run 정의로 따로 확인할 수 없으므로 상태 값은 이름으로만 식별한다.
                using (var approved = Registry.CurrentUser.OpenSubKey(ApprovedKeyPath, writable: true))
                    approved?.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            // Reached only if no registry call threw; an exception returns false, possibly after
            // some of the keys above were already changed.
            return true;
        }
        catch (Exception) { return false; }
    }

    // 처음 실행할 때 한 번만 자동 실행을 켠다 - 설치 직후부터 상시 실행하려는 도구의 기본 동작.
    // 이후 사용자가 직접 끄면 그 선택을 지키고, 재시작해도 다시 켜지 않는다.
    public static void EnableOnFirstLaunch()
    {
        if (LoadConfigured()) return;                  // 예전 버전에서 이미 정했다
        if (!Set(true)) return;                        // 실패하면(이런 배포 실행 등) 다음 시작에 다시
        // The marker is written only after a successful Set, so a failed attempt retries next
        // launch; once written, later launches never turn autostart back on, even after the user
        // turns it off.
        SaveConfigured();
    }

    // 부팅 직후 자동 실행으로 켜진 인스턴스는 창을 만들지 않는다 - 시작할 때 화면이 어수선해지던 문제 1번.
    // 사용자가 수동으로 켠 경우엔(Explorer 실행) 인수가 없어 평소대로 창을 보여 준다.
    public static bool LaunchedAtLogin =>
        Environment.GetCommandLineArgs().Skip(1).Contains(AutostartArgument, StringComparer.OrdinalIgnoreCase);

    // 사용자가 작업 관리자(설정 > 시작 앱)에서 명시적으로 껐는지 -
    // `StartupApproved\Run` 값의 첫 바이트가 홀수면 "사용 안 함" 상태다.
    private static bool IsRegistered()
    {
        try { using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
              // Only a string value counts as registered; a missing value or one of another kind
              // reads as not registered.
              return key?.GetValue(ValueName) is string; }
        catch (Exception) { return false; }
    }

    private static bool IsDisabledByUser()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ApprovedKeyPath);
            // A missing, empty or non-binary value counts as enabled; a first byte of 0x03 is odd
            // and reads as disabled, while 0x02 reads as enabled.
            return key?.GetValue(ValueName) is byte[] bytes && bytes.Length > 0
                && (bytes[0] & 0x01) == 1;
        }
        catch (Exception) { return false; }
    }

    private sealed class State { public bool Configured { get; set; } }
    /// <summary>
    /// Resolves to the roaming ApplicationData folder, then a ValueName subfolder, then
    /// login-item.json.
    /// </summary>
    private static string StatePath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ValueName, "login-item.json");

    private static bool LoadConfigured()
    {
        try
        {
            if (!System.IO.File.Exists(StatePath)) return false;
            // A missing file, unreadable or malformed JSON, or Configured set to false all read as
            // not configured, so EnableOnFirstLaunch tries again.
            return System.Text.Json.JsonSerializer.Deserialize<State>(System.IO.File.ReadAllText(StatePath))?.Configured == true;
        }
        catch (Exception) { return false; }
    }

    private static void SaveConfigured()
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StatePath)!);
            // Write errors are swallowed; the marker then stays absent and the next launch calls
            // Set(true) again.
            System.IO.File.WriteAllText(StatePath, System.Text.Json.JsonSerializer.Serialize(new State { Configured = true }));
        }
        catch (Exception) { }
    }
}

// 앱을 다시 연다.
public static class Relaunch
{
    public const string Argument = "--relaunch";
    public static void Now()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return;
        // Starts the same executable directly with Argument; if starting throws, this instance
        // keeps running, and Quit is reached only after a successful start.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, Argument) { UseShellExecute = false }); }
        catch (Exception) { return; }
        AppController.Current.Quit();
    }
}

// 지원 - BuyMeACoffee
public static class Support
{
    public static readonly Uri Url = new("https://www.buymeacoffee.com/garvivex");
    public const string Handle = "garvivex";
    public static void Open()
    {
        // Shell execution opens the address with the system's default handler; any failure is
        // silently ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Url.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
