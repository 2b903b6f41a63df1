/*
 * Hosts an EditorView in a themed window titled with the document name, sizes and places itself
 * once its native handle exists, and forwards dropped file paths to the DropPaths callback. A
 * static counter shared by all windows offsets each new window so successive ones don't land
 * exactly on top of each other.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using BrideZo.App.Design;
using BrideZo.Core;

namespace BrideZo.App.Editor;

/// <summary>The editor's top-level window, titled with the document name.</summary>
public partial class EditorWindow : ThemedWindow
{
    /// <summary>
    /// Shared by every EditorWindow; each placement increments it to step the cascade.
    /// </summary>
    static int _openedCount;
    readonly EditorDocument _doc;

    /// <summary>Receives the paths of files dropped onto the window.</summary>
    public Action<IReadOnlyList<string>>? DropPaths { get; set; }

    public EditorWindow(EditorDocument doc, EditorView view)
    {
        InitializeComponent();
        _doc = doc;
        Title = doc.Name;
        Content = view;
        // Placement waits for SourceInitialized so the window's DPI can be read.
        SourceInitialized += (_, _) => ApplyInitialPlacement();
    }

    /// <summary>
    /// Sizes the window to the image's point size (screen display, + inspector + chrome + margins)
    /// clamped to 85% of the work area (Figma), centered, with a small per-window cascade.
    /// </summary>
    void ApplyInitialPlacement()
    {
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        System.Windows.Rect work = SystemParameters.WorkArea;
        var canvas = _doc.State.CanvasRect;
        double extraW = EditorView.InspectorWidth + 57;
        double extraH = EditorView.ToolbarHeight + 57;
        // Canvas pixels are divided by the DPI scale to get device-independent units. Example: a
        // 1920×1080 canvas at scale 1.5 wants 1280+339 = 1619 by 720+115 = 835.
        double wantDipW = canvas.Width / scale + extraW, wantDipH = canvas.Height / scale + extraH;
        // The size is at least 920×520 and at most 85% of the work area; because Math.Min runs
        // last, the cap wins on a small work area.
        double widthDip = Math.Min(Math.Max(wantDipW, 920), work.Width * 0.85);
        double heightDip = Math.Min(Math.Max(wantDipH, 520), work.Height * 0.85);

        double borderWidth = SystemParameters.ResizeFrameVerticalBorderWidth * 2;
        double borderHeight = SystemParameters.WindowCaptionHeight + SystemParameters.ResizeFrameHorizontalBorderHeight * 2;
        // Frame and caption sizes are added to the client size, and the total is clamped to the
        // work area.
        double totalW = Math.Min(widthDip + borderWidth, work.Width);
        double totalH = Math.Min(heightDip + borderHeight, work.Height);
        Width = totalW;
        Height = totalH;

        // Offsets cycle through 0, 26, …, 182 and repeat after every eight windows; the Math.Min
        // calls keep the right and bottom edges inside the work area.
        int cascade = (_openedCount++ % 8) * 26;
        Left = Math.Min(work.Left + (work.Width - totalW) / 2 + cascade, work.Right - totalW);
        Top = Math.Min(work.Top + (work.Height - totalH) / 2 + cascade, work.Bottom - totalH);
    }

    static string[]? FilePaths(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;

    protected override void OnPreviewDragOver(DragEventArgs e)
    {
        base.OnPreviewDragOver(e);
        // Only file drops get the Copy effect and are marked handled; other drags pass through
        // unchanged.
        if (FilePaths(e) is null) return;
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    protected override void OnPreviewDrop(DragEventArgs e)
    {
        base.OnPreviewDrop(e);
        // The list pattern needs at least one path, so an empty drop array is left unhandled and
        // no callback runs.
        if (FilePaths(e) is [_, ..] paths)
        {
            e.Handled = true;
            DropPaths?.Invoke(paths.ToList());
        }
    }
}
