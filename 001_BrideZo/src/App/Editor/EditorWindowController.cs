/*
 * Hosts one editor window around an EditorDocument and turns its buttons, canvas events and key
 * shortcuts into document operations: saving to PNG or JPEG, copying the rendered image or
 * recognized text to the clipboard, and covering detected faces. The constructor wires the view's
 * callbacks back to this controller, so buttons, shortcuts and canvas events all reach the same
 * Save, Copy and CopyText code. Results are reported by temporarily rewriting the window title,
 * and a shared two-second timer restores the document name. Closing the window stops that timer
 * and notifies OnClose so the owner can release the controller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SkiaSharp;
using BrideZo.App.Platform;
using BrideZo.Core;

namespace BrideZo.App.Editor;

/// <summary>
/// The standalone editor: window, shortcuts, save and copy.
/// </summary>
public sealed class EditorWindowController
{
    private readonly EditorWindow _window;
    private readonly EditorView _view;
    private readonly System.Action<IReadOnlyList<string>> _onOpenPaths;
    /// <summary>
    /// One timer serves every status message, and each Flash restarts it, so only the latest
    /// message gets the full two seconds before the title reverts.
    /// </summary>
    private readonly DispatcherTimer _flashTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>The moment the last copy shortcut ran.</summary>
    private long _lastShortcutCopy;

    public EditorWindowController(EditorDocument doc, System.Action<IReadOnlyList<string>> onOpenPaths)
    {
        Doc = doc;
        _onOpenPaths = onOpenPaths;
        // The view must exist before the window, which is built around it. The view's whole-image
        // text button calls CopyText with no region.
        _view = new EditorView(doc, Save, Copy, CoverFaces, () => CopyText(), CopyEditedText);
        _window = new EditorWindow(doc, _view) { DropPaths = onOpenPaths };
        // Image copy requests from the canvas go through the same 300 ms throttle as the Ctrl+C
        // shortcuts, so requests arriving both ways within 300 ms copy only once.
        _view.Canvas.CopyImageRequested += CopyFromShortcut;
        _view.Canvas.TextRegionSelected += region => CopyText(region);
        _view.Inspector.CopyAllText = () => CopyText();

        // Fires once per Flash: it stops itself and puts the plain document name back in the
        // title.
        _flashTimer.Tick += (_, _) =>
        {
            _flashTimer.Stop();
            _window.Title = Doc.Name;
        };

        // Commit any text edit still in progress before the window goes away.
        _window.Closing += (_, _) => Canvas.CommitTextEditing();

        // Stopping the timer keeps a pending tick from rewriting the title after close. OnClose
        // then lets the owner drop this controller.
        _window.Closed += (_, _) =>
        {
            _flashTimer.Stop();
            OnClose?.Invoke(this);
        };

        InstallShortcuts();
    }

    public EditorDocument Doc { get; }
    public Window Window => _window;

    /// <summary>Called when the window closes (so the app can drop its reference).</summary>
    public System.Action<EditorWindowController>? OnClose { get; set; }
    public bool IsActive => _window.IsActive;
    private CanvasView Canvas => _view.Canvas;

    public void Show()
    {
        // Activate comes after Show so the new window takes focus. The text scan starts only once
        // the window is visible.
        _window.Show();
        _window.Activate();
        // Start text recognition as soon as the window is up.
        Doc.ScanText(new WinRtTextBackend());
    }

    /// <summary>Window-level shortcuts only fire when no text box in the window has focus.</summary>
    private bool CanRunWindowShortcut() => !Canvas.IsEditingText
        && Keyboard.FocusedElement is not System.Windows.Controls.Primitives.TextBoxBase;

    /// <summary>
    /// Window-level key bindings; those that would clash with text editing are guarded by
    /// `CanRunWindowShortcut`.
    /// </summary>
    private void InstallShortcuts()
    {
        // Save, open, paste-from-clipboard and close have no guard, so they work even while a text
        // box has focus. Copy, undo, redo and text copy give way to text editing. Both
        // Ctrl+Shift+Z and Ctrl+Y redo.
        Bind(Key.S, ModifierKeys.Control, Save);
        Bind(Key.C, ModifierKeys.Control, CopyFromShortcut, CanRunWindowShortcut);
        Bind(Key.C, ModifierKeys.Control | ModifierKeys.Shift, CopyFromShortcut, CanRunWindowShortcut);
        Bind(Key.O, ModifierKeys.Control, OpenFiles);
        Bind(Key.Z, ModifierKeys.Control, () => Doc.UndoManager.Undo(), CanRunWindowShortcut);
        Bind(Key.Z, ModifierKeys.Control | ModifierKeys.Shift, () => Doc.UndoManager.Redo(), CanRunWindowShortcut);
        Bind(Key.Y, ModifierKeys.Control, () => Doc.UndoManager.Redo(), CanRunWindowShortcut);
        Bind(Key.V, ModifierKeys.Control | ModifierKeys.Shift, () => AppController.Current.OpenFromClipboard());
        Bind(Key.W, ModifierKeys.Control, () => _window.Close());
        Bind(Key.T, ModifierKeys.Control | ModifierKeys.Shift, () => CopyText(), CanRunWindowShortcut);
    }

    private void Bind(Key key, ModifierKeys modifiers, System.Action action, System.Func<bool>? canExecute = null)
    {
        // Bindings made without a guard pass null as canExecute to ActionCommand.
        _window.InputBindings.Add(new KeyBinding(new ActionCommand(action, canExecute), key, modifiers));
    }

    private void OpenFiles()
    {
        // Selected paths go to the same callback that handles files dropped on the window.
        if (AskForImages(_window) is { } paths) _onOpenPaths(paths);
    }

    /// <summary>The image open dialog, over the owner when there is one; the tray's Open File uses it too.</summary>
    internal static string[]? AskForImages(Window? owner)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff;*.webp;*.heic|All|*.*",
        };
        // A cancelled dialog returns false or null, and either way nothing is opened.
        if (dlg.ShowDialog(owner) != true)
        {
            return null;
        }
        return dlg.FileNames;
    }

    public void Save()
    {
        // The filters are listed PNG first, JPEG second so the filter index maps.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PNG|*.png|JPEG|*.jpg;*.jpeg",
            FileName = FileNaming.SaveFileName(Doc.Name, "png"),
            AddExtension = true,
            // Ask before overwriting an existing file.
            OverwritePrompt = true,
        };
        // The proposed file name picks the starting filter. For example, a name ending ".JPEG"
        // lowercases to ".jpeg" and selects index 2 (JPEG), while ".png" or any other extension
        // selects index 1. FilterIndex counts from 1.
        var existingExtension = Path.GetExtension(dlg.FileName).ToLowerInvariant();
        dlg.FilterIndex = existingExtension is ".jpg" or ".jpeg" ? 2 : 1;
        // The dialog opens in the shared save folder only when settings report one as usable;
        // otherwise it keeps its own default.
        var shared = CaptureSettings.Shared.UsableSaveDirectory;
        if (shared is not null)
        {
            dlg.InitialDirectory = shared;
        }
        if (dlg.ShowDialog(_window) != true)
        {
            return;
        }

        // A write failure is shown in a message box instead of propagating. On success the saved
        // file's name is flashed in the title.
        try
        {
            Doc.Write(dlg.FileName);
            Flash(Loc.L("저장됨 — %@", Path.GetFileName(dlg.FileName)));
        }
        catch (System.Exception e)
        {
            MessageBox.Show(_window, e.Message, "brideZo", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Run <see cref="Copy"/> at most once per 300 ms, whatever gets it there.</summary>
    private void CopyFromShortcut()
    {
        // Example: a copy at tick 10,000 blocks others until 10,300. A request at 10,250 is
        // dropped and does not move the window, while one at 10,300 runs.
        var now = System.Environment.TickCount64;
        if (now - _lastShortcutCopy < 300)
        {
            return;
        }
        _lastShortcutCopy = now;
        Copy();
    }

    public void Copy()
    {
        // The rendered image is disposed when the method returns. A null render or any clipboard
        // exception ends in a beep with no status message and no auto-save.
        using var image = Doc.RenderFinalImage();
        var copied = false;
        if (image is not null)
        {
            try
            {
                ClipboardImage.Write(image, Doc.PixelScale);
                copied = true;
            }
            catch (System.Exception)
            {
                copied = false;
            }
        }
        if (image is null || !copied)
        {
            SystemSounds.Beep.Play();
            return;
        }
        var settings = CaptureSettings.Shared;
        var message = Loc.L("클립보드에 복사됨");
        // When auto-save is on, a plain `Copy` also writes the shared save folder.
        if (settings.AutoSave(image, Doc.PixelScale) is { } savedTo)
        {
            message = Loc.L("클립보드에 복사됨 · %@ 저장", Path.GetFileName(savedTo));
        }
        Flash(message);
        if (settings.CloseAfterCopy)
        {
            // Leave a beat so the flash above is actually seen.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                _window.Close();
            };
            timer.Start();
        }
    }

    /// <summary>
    /// A sticky message stays in the title until the next Flash or ClearFlash, because its timer is
    /// left stopped. A normal message reverts after two seconds.
    /// </summary>
    private void Flash(string message, bool sticky = false)
    {
        _window.Title = $"{Doc.Name} — {message}";
        _flashTimer.Stop();
        if (!sticky)
        {
            _flashTimer.Start();
        }
    }

    private void ClearFlash()
    {
        _flashTimer.Stop();
        _window.Title = Doc.Name;
    }

    /// <summary>
    /// Being async void, this method must handle its own failures. The catch clears the sticky
    /// reading status before showing the error. A null region is passed on to recognition
    /// unchanged.
    /// </summary>
    public async void CopyText(RectD? region = null)
    {
        Flash(Loc.L("글자를 읽는 중…"), sticky: true);
        try
        {
            var text = await Doc.RecognizeTextAsync(new WinRtTextBackend(), region);
            // No text found: the sticky reading status is replaced by a normal message that
            // reverts after two seconds.
            if (text.IsEmpty)
            {
                SystemSounds.Beep.Play();
                Flash(Loc.L("글자를 찾지 못했습니다"));
                return;
            }
            if (!PutOnClipboard(text.Text))
            {
                // The clipboard write failed: drop the sticky status.
                SystemSounds.Beep.Play();
                ClearFlash();
                return;
            }
            // The copy is always recorded in the document, and in the shared history only for
            // supporters.
            Doc.NoteCopied(text.Text, HistoryForSupporter());
            Flash(Loc.L("텍스트 %lld자 복사됨", text.CharacterCount));
        }
        catch (System.Exception e)
        {
            ClearFlash();
            MessageBox.Show(_window, e.Message, "brideZo", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Copy the box's text exactly as it is now, with no OCR re-run.</summary>
    public void CopyEditedText(string text, Guid? replacing)
    {
        // Blank or whitespace-only text is ignored without a beep or message.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        if (!PutOnClipboard(text))
        {
            SystemSounds.Beep.Play();
            return;
        }
        Doc.NoteCopied(text, HistoryForSupporter(), replacing);
        // Unlike CopyText, the character count comes from the given string, since there is no
        // recognition result here.
        Flash(Loc.L("텍스트 %lld자 복사됨", RecognizedText.CountCharacters(text)));
    }

    /// <summary>Only a supporter's copies are kept in the text history.</summary>
    private static TextHistory? HistoryForSupporter() =>
        SupportReminder.Shared.IsSupporter ? TextHistory.Shared : null;

    /// <summary>Writes the text to the clipboard and reports whether that worked.</summary>
    private static bool PutOnClipboard(string text) => ClipboardImage.WriteText(text);

    /// <summary>
    /// Switches to the Select tool first, then reads the current image before awaiting, so detection
    /// works on the image as it was when the command ran. Detection runs on a worker thread, and
    /// after the await, covering and messages continue on the window's thread. Finding zero faces
    /// shows guidance and leaves the document unchanged.
    /// </summary>
    public async void CoverFaces(FaceCover cover)
    {
        Doc.Tool = Tool.Select;
        var image = Doc.State.Image;
        try
        {
            var detected = await Task.Run(() => FaceDetector.DetectFaces(image, new WinRtFaceBackend(), true));
            if (detected.Count > 0)
            {
                Doc.Cover(detected, cover);
                Flash(Loc.L("얼굴 %lld개를 가렸습니다 — 놓친 얼굴은 직접 가려 주세요", detected.Count));
                return;
            }
            MessageBox.Show(_window,
                Loc.L("옆모습·뒷모습·아주 작은 얼굴은 감지되지 않을 수 있습니다. 도형이나 블러 도구로 직접 가려 주세요."),
                Loc.L("얼굴을 찾지 못했습니다"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (System.Exception e)
        {
            MessageBox.Show(_window, e.Message, "brideZo", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
