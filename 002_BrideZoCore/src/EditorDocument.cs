/*
 * Holds one editing session around a mutable EditorState and sends every change through a few
 * paths that record undo. Perform snapshots, mutates and commits one step. ApplyCoalesced merges
 * repeated edits that share a key within a sliding one-second window. BeginInteraction, Modify or
 * AddTransient, and EndInteraction let a drag change state freely and then record one step against
 * the starting snapshot. The selection and the tool style mirror each other, and syncingStyle
 * stops a style copied from an annotation from being written back to it. Text recognition runs off
 * the UI thread on a flattened clone, and the last whole-image result is cached.
 */
using System.Linq;
using SkiaSharp;

namespace BrideZo.Core;

/// <summary>
/// One editor session: the image, its annotations, and the current tool.
/// Changes to the state register undo through <see cref="Perform"/> or the interaction methods.
/// </summary>
public sealed class EditorDocument : ObservableObject
{
    private EditorState state;
    private System.Guid? selection;
    private Tool tool;
    private ToolStyle style = new();
    private bool stickyTool = true;
    private RectD? cropDraft;
    private string? watermark;
    private PointD watermarkPosition;
    /// <summary>
    /// True while the document itself assigns Style from an annotation or from tool defaults, so
    /// StyleDidChange does not treat that assignment as a user edit of the selection.
    /// </summary>
    private bool syncingStyle;
    /// <summary>
    /// Set after Select copies an annotation's look into Style. PrepareForCreation uses it to
    /// restore tool defaults before the next drawing, so the new shape does not inherit the
    /// selected one's look.
    /// </summary>
    private bool styleSyncedFromSelection;

    public string Name { get; }

    /// <summary>Image pixels per screen point. We use this to keep the screen size crisp.</summary>
    public double PixelScale { get; }

    /// <summary>The basic screen unit. We use this to keep lines and text the same size.</summary>
    public double Unit { get; }

    public EditorState State
    {
        get => state;
        private set => Set(ref state, value);
    }

    public System.Guid? Selection
    {
        get => selection;
        private set => Set(ref selection, value);
    }

    public Tool Tool
    {
        get => tool;
        // The hook runs only when Set reports a real change, so assigning the current tool again
        // does not clear the selection or the crop draft.
        set { var old = tool; if (Set(ref tool, value)) ToolDidChange(old); }
    }
    public ToolStyle Style
    {
        get => style;
        // A user change here reaches the selected annotation through StyleDidChange. It becomes an
        // undoable, coalesced edit unless syncingStyle is set.
        set { var old = style; if (Set(ref style, value)) StyleDidChange(old); }
    }

    /// <summary>Whether the drawing tool stays active after one use.</summary>
    public bool StickyTool
    {
        get => stickyTool;
        set => Set(ref stickyTool, value);
    }
    public RectD? CropDraft
    {
        get => cropDraft;
        set => Set(ref cropDraft, value);
    }
    public string? Watermark
    {
        get => watermark;
        set => Set(ref watermark, value);
    }
    public PointD WatermarkPosition
    {
        get => watermarkPosition;
        set => Set(ref watermarkPosition, value);
    }
    /// <summary>The window's undo manager is bound to this.</summary>
    public UndoManager UndoManager { get; } = new();
    public BlurCache BlurCache { get; } = new();

    public EditorDocument(LoadedImage loaded, string? watermark = null,
                          PointD? watermarkPosition = null)
    {
        Watermark = watermark;
        // When no position is given, the default from Core.Watermark is used.
        WatermarkPosition = watermarkPosition ?? Core.Watermark.DefaultPosition;
        Name = loaded.Name;
        PixelScale = loaded.Scale;
        State = new EditorState(loaded.Image);
        // The value is the longer image side divided by 1000, with a floor of 1. A 3000×2000 image
        // gives 3.0, and an 800×600 image gives 1.0.
        Unit = System.Math.Max(1.0, System.Math.Max(loaded.Image.Width, loaded.Image.Height) / 1000.0);
    }

    /// <summary>The image with every change applied, for saving or copying.</summary>
    public SKBitmap? RenderFinalImage() =>
        Renderer.MakeImage(State, BlurCache, Watermark, WatermarkPosition);

    public void Write(string path)
    {
        // Rendering and encoding both finish before any file is touched, so a failure in either
        // leaves the destination as it was.
        using var image = RenderFinalImage()
            ?? throw new System.IO.IOException("Failed to render image.");
        // The format comes only from the path's extension, so "shot.JPEG" encodes as JPEG and
        // "shot.bmp" encodes as PNG.
        var format = ExportFormat.ForExtension(
            System.IO.Path.GetExtension(path).TrimStart('.'));
        var data = Exporter.Encode(image, format, PixelScale)
            ?? throw new System.IO.IOException("Failed to encode image.");
        // 임시 파일에 완성 후 이동 — 저장 중 오류·전원 차단에도 원본 파일이 깨지지 않는다
        string temporary = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            System.IO.File.WriteAllBytes(temporary, data);
            // If WriteAllBytes or Move throws, the finally block removes the leftover temporary
            // file. After a successful Move that file no longer exists.
            System.IO.File.Move(temporary, path, overwrite: true);
        }
        finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
    }

    public Annotation? Annotation(System.Guid id) => State.Annotations.FirstOrDefault(a => a.Id == id);
    public Annotation? SelectedAnnotation => Selection is { } id ? Annotation(id) : null;

    public Annotation? HitTest(PointD point, double tolerance) =>
        State.Annotations.LastOrDefault(a => a.Contains(point, tolerance));

    public void Select(System.Guid? id)
    {
        // An unknown id clears the selection instead of keeping a stale one.
        var annotation = id is { } value ? Annotation(value) : null;
        Selection = annotation?.Id;
        if (annotation != null)
        {
            syncingStyle = true;
            // The flag brackets the assignment so that copying the annotation's look into the
            // style does not write it back to the same annotation.
            Style = ToolStyle.Syncing(annotation, Unit, Style);
            syncingStyle = false;
            styleSyncedFromSelection = true;
        }
    }

    public Annotation MakeAnnotation(AnnotationKind kind)
    {
        var annotation = new Annotation(kind);
        Style.Apply(annotation, Unit);
        return annotation;
    }

    private void ToolDidChange(Tool old)
    {
        if (Tool != Tool.Select) Selection = null;
        // Entering Crop seeds the draft with the current visible region. Any other tool clears the
        // draft, so a cancelled crop leaves nothing behind.
        CropDraft = Tool == Tool.Crop ? State.VisibleRect : null;
        if (tool.AnnotationKind() != null) ApplyToolDefaults();
    }

    /// <summary>
    /// Applies the active tool's default fill and line width to the style.
    /// </summary>
    private void ApplyToolDefaults()
    {
        styleSyncedFromSelection = false;
        if (tool.AnnotationKind() is not { } kind) return;
        syncingStyle = true;
        var style = Style;
        // Tools that fill by default get fill on, and the others get it off. Kinds that cannot
        // fill keep their setting.
        if (kind.CanFill()) style = style with { FillEnabled = tool.FillsByDefault() };
        if (kind.HasLineWidth())
        {
            // A filled-by-default tool drops its outline to width 0. Returning to an outline tool
            // restores the ToolStyle default width, so the shape is not invisible.
            if (tool.FillsByDefault()) style = style with { LineWidth = 0 };
            else if (style.LineWidth == 0) style = style with { LineWidth = new ToolStyle().LineWidth };
        }
        Style = style;
        syncingStyle = false;
    }

    /// <summary>
    /// Called just before a new annotation is created from the canvas: if the style
    /// currently reflects an existing selection, restores the tool defaults first.
    /// </summary>
    public void PrepareForCreation()
    {
        if (styleSyncedFromSelection) ApplyToolDefaults();
    }

    private void StyleDidChange(ToolStyle old)
    {
        if (syncingStyle || Selection is not { } id) return;
        // The lookup is by id, and nothing happens if the annotation has since been removed.
        int index = State.Annotations.FindIndex(a => a.Id == id);
        if (index < 0) return;
        var updated = State.Annotations[index].Clone();
        // Only the properties that differ between the old and new style are applied to a clone.
        // Other values the annotation carries are kept.
        Style.ApplyChanges(old, updated, Unit);
        // An equal result means the style change did not affect this annotation, so no undo step
        // is recorded.
        if (updated.Equals(State.Annotations[index])) return;
        ApplyCoalesced(id.ToString(), Loc.L("스타일 변경"), s => s.Annotations[index] = updated);
    }

    private void ApplyCoalesced(string key, string name, System.Action<EditorState> body)
    {
        var snapshot = State.Clone();
        var now = System.DateTime.UtcNow;
        // The window slides. Padding set at 0 s, 0.5 s and 1.2 s gives one undo step, because each
        // merged edit moves lastCoalesced to its own time.
        bool coalesce = lastCoalesced is { } lc && lc.Key == key && (now - lc.At).TotalSeconds < 1;
        body(State);
        OnPropertyChanged(nameof(State));
        // An edit with no effect returns before lastCoalesced is touched, so it neither records
        // undo nor extends the window.
        if (State.HasSameContent(snapshot)) return;
        // A merged edit registers nothing. The step registered first already holds the snapshot
        // from before the whole run.
        if (!coalesce) RegisterUndo(snapshot, name);
        lastCoalesced = (key, now);
    }

    public CanvasPadding Padding => State.Padding;
    public void SetPadding(CanvasPadding padding) =>
        ApplyCoalesced("padding", Loc.L("여백 변경"), s => s.Padding = padding);

    public CanvasRatio Ratio => State.Ratio;
    /// <summary>Sets the ratio and registers undo.</summary>
    public void SetRatio(CanvasRatio ratio) =>
        Perform(Loc.L("비율 변경"), s => s.Ratio = ratio);

    /// <summary>
    /// What is actually drawn: while cropping, it is the uncropped image without padding,
    /// so the user can drag the crop area.
    /// </summary>
    public EditorState DisplayState =>
        Tool == Tool.Crop ? new EditorState(State.Image) { Annotations = State.Annotations } : State;

    public void ApplyCrop()
    {
        if (CropDraft is not { } draft) return;
        // A draft that misses the image or rounds to under one pixel in either direction is
        // ignored, and crop mode stays open.
        if (draft.Intersection(State.ImageRect).Integral is not { IsNull: false } intersection || 
            intersection.Width < 1 || intersection.Height < 1) return;
        // A crop covering the full image is stored as null, so that state matches an uncropped
        // one.
        var newCrop = intersection == State.ImageRect ? null : (RectD?)intersection;
        Perform(Loc.L("자르기"), s => s.CropRect = newCrop);
        // Leaving crop mode also clears CropDraft through ToolDidChange.
        Tool = Tool.Select;
    }
    /// <summary>아무것도 바꾸지 않고 도구만 닫는다 — 되돌리기를 남기지 않도록.</summary>
    public void CancelCrop() => Tool = Tool.Select;
    public void ResetCrop()
    {
        // In crop mode the draft resets to the full image even when no crop is stored. Undo is
        // recorded only when a stored crop is actually removed.
        if (Tool == Tool.Crop) CropDraft = State.ImageRect;
        if (State.CropRect is null) return;
        Perform(Loc.L("자르기 해제"), s => s.CropRect = null);
    }

    /// <summary>Grows or shrinks the selected text's hit area around its visible text.</summary>
    public void SetSelectedTextExtra(SizeD extra)
    {
        if (Selection is not { } id) return;
        int index = State.Annotations.FindIndex(a => a.Id == id);
        if (index < 0 || State.Annotations[index].Kind != AnnotationKind.Text) return;
        var updated = State.Annotations[index].Clone();
        // Negative extents are clamped to zero, so the hit area never shrinks below the visible
        // text.
        updated.TextExtraSize = new SizeD(System.Math.Max(0, extra.Width),
                                          System.Math.Max(0, extra.Height));
        updated.RefreshTextFrame(keepingCenter: true);
        ApplyCoalesced("extra-" + id, Loc.L("글자 상자 크기"), s => s.Annotations[index] = updated);
    }

    /// <summary>The single mutation path for document state — every change is undoable.</summary>
    public void Perform(string name, System.Action<EditorState> body)
    {
        // The snapshot is a deep clone taken before body runs. The mutation happens in place, and
        // Commit compares against the snapshot to decide whether to record a step.
        var snapshot = State.Clone();
        body(State);
        OnPropertyChanged(nameof(State));
        FixSelection();
        Commit(snapshot, name);
    }

    public void Add(Annotation annotation)
    {
        // The document keeps its own clone, so later changes to the caller's object do not reach
        // the state. Selection is then made by id.
        var copy = annotation.Clone();
        Perform(Loc.L("추가"), s => s.Annotations.Add(copy));
        Select(annotation.Id);
    }

    /// <summary>
    /// Adds a sticker and shows the select tool. A sticker drawn through any other tool
    /// would pop a style bar full of settings that have nothing to do with a picture.
    /// Staggered per sticker so repeats don't pile up exactly.
    /// </summary>
    public void AddSticker(StickerSource source)
    {
        var annotation = new Annotation(AnnotationKind.Sticker) { Sticker = source };
        double longSide = Unit * 110;
        // The clamp keeps very narrow sources usable. With Unit 1 and aspect 2 the frame is
        // 110×55, and an aspect of 0.01 is treated as 0.05, which gives 5.5×110.
        double aspect = System.Math.Max(0.05, source.AspectRatio);
        var size = aspect >= 1 ? new SizeD(longSide, longSide / aspect)
                               : new SizeD(longSide * aspect, longSide);
        // Stagger from the center of the visible crop.
        double offset = (State.Annotations.Count(a => a.Kind == AnnotationKind.Sticker) % 6) * Unit * 18;
        var visible = State.VisibleRect;
        var center = new PointD(visible.MidX + offset, visible.MidY + offset);
        annotation.Frame = new RectD(center.X - size.Width / 2, center.Y - size.Height / 2,
                                     size.Width, size.Height);
        // The tool switches before Add, because switching clears the selection and Add then
        // selects the new sticker.
        Tool = Tool.Select;
        Add(annotation);
    }

    /// <summary>Covers every face as the cover says, all in one undo step.</summary>
    public void Cover(IReadOnlyList<RectD> faces, FaceCover cover)
    {
        var picks = cover is FaceCover.RandomStickers random ? FaceCover.RandomPicks(faces.Count, random.Pool) : null;
        var annotations = new List<Annotation>();
        for (int i = 0; i < faces.Count; i++)
        {
            var face = faces[i];
            Annotation annotation;
            switch (cover)
            {
                case FaceCover.Blur blur:
                    annotation = MakeAnnotation(AnnotationKind.Blur);
                    annotation.BlurStyle = blur.Style;
                    annotation.Frame = face;
                    break;
                case FaceCover.Sticker sticker:
                    annotation = FaceCover.StickerAnnotation(sticker.Source, face);
                    break;
                case FaceCover.RandomStickers when i < picks!.Count:
                    annotation = FaceCover.StickerAnnotation(picks[i], face);
                    break;
                case FaceCover.RandomStickers:
                    continue; // an empty pool has nothing to place
                default:
                    annotation = MakeAnnotation(AnnotationKind.Ellipse);
                    annotation.FillColor = Style.FillColor;
                    annotation.LineWidth = 0;
                    annotation.Frame = face;
                    break;
            }
            annotations.Add(annotation);
        }
        if (annotations.Count == 0) return;
        Perform(Loc.L("얼굴 가리기"), s => s.Annotations.AddRange(annotations));
    }

    public void DeleteSelected()
    {
        if (Selection is not { } id) return;
        // Perform's FixSelection clears the selection once the annotation is gone.
        Perform(Loc.L("삭제"), s => s.Annotations.RemoveAll(a => a.Id == id));
    }
    public void BringToFront() => ReorderSelected(toFront: true);
    public void SendToBack() => ReorderSelected(toFront: false);

    private void ReorderSelected(bool toFront)
    {
        if (Selection is not { } id) return;
        Perform(toFront ? Loc.L("맨 앞으로") : Loc.L("맨 뒤로"), s =>
        {
            int i = s.Annotations.FindIndex(a => a.Id == id);
            if (i < 0) return;
            var annotation = s.Annotations[i];
            s.Annotations.RemoveAt(i);
            // Moving an annotation that is already at the requested end leaves the content equal,
            // so Commit records no step.
            if (toFront) s.Annotations.Add(annotation); else s.Annotations.Insert(0, annotation);
        });
    }

    /// <summary>
    /// Transient editing: changes the document directly without recording undo per frame,
    /// so coalescing during a drag does not produce an undo for each intermediate frame.
    /// Call <see cref="EndInteraction"/> to register the final undo, or <see cref="CancelInteraction"/>.
    /// </summary>
    public void BeginInteraction() => interactionStart = State.Clone();

    /// <summary>Finding by id: a list reorder from another call must not retarget this one.</summary>
    public void Modify(System.Guid id, System.Action<Annotation> body)
    {
        // Nothing happens if the id is gone. Changes made here record no undo until EndInteraction
        // commits them.
        int index = State.Annotations.FindIndex(a => a.Id == id);
        if (index < 0) return;
        body(State.Annotations[index]);
        OnPropertyChanged(nameof(State));
    }

    /// <summary>
    /// Creates the annotation in the document right away — without this the drag preview is
    /// a copy that can be dropped silently, and the final re-render can then produce a
    /// different result than what the user saw.
    /// </summary>
    public void AddTransient(Annotation annotation)
    {
        // A clone is stored and selected by id. Later edits have to go through Modify rather than
        // the caller's instance.
        State.Annotations.Add(annotation.Clone());
        OnPropertyChanged(nameof(State));
        Select(annotation.Id);
    }

    /// <summary>Rolls back <see cref="AddTransient"/> when the creation was too small to keep.</summary>
    public void RemoveTransient(System.Guid id)
    {
        State.Annotations.RemoveAll(a => a.Id == id);
        OnPropertyChanged(nameof(State));
        // Clearing the selection here matters because AddTransient selected the removed
        // annotation.
        FixSelection();
    }
    public void EndInteraction(string name)
    {
        if (interactionStart is not { } start) return;
        interactionStart = null;
        // The whole drag becomes one step measured from the BeginInteraction snapshot. Nothing is
        // recorded if the drag changed nothing.
        Commit(start, name);
        SyncArrowBendFromSelection();
    }
    public void CancelInteraction()
    {
        if (interactionStart is not { } start) return;
        interactionStart = null;
        // The snapshot object itself becomes the state, which is why it is cleared from
        // interactionStart first.
        State = start;
        FixSelection();
    }

    private void Commit(EditorState old, string name)
    {
        // 내용이 그대로면 기록하지 않는다 — 빈 되돌리기 단계를 남기지 않는다
        if (State.HasSameContent(old)) return;
        RegisterUndo(old, name);
    }

    private void RegisterUndo(EditorState old, string name)
    {
        // Any later coalesced edit must start its own step rather than merge into one registered
        // here.
        lastCoalesced = null;  // an explicit undo boundary must not let later edits coalesce into it
        UndoManager.RegisterUndo(() =>
        {
            // Running the step saves the present state and restores a fresh clone of the old one.
            // It then registers the reverse step with that saved state, so every run swaps back
            // and forth without sharing lists.
            var current = State.Clone();
            State = old.Clone();
            FixSelection();
            RegisterUndo(current, name);   // closure re-registration is how undo works
        });
        UndoManager.SetActionName(name);
    }

    private void FixSelection()
    {
        // Undo, delete or cancel can remove the selected annotation, and a selection left pointing
        // at it would make SelectedAnnotation null while Selection still holds an id.
        if (Selection is { } id && Annotation(id) is null) Selection = null;
        SyncArrowBendFromSelection();
    }

    /// <summary>Shows a selected arrow's actual bend in the style (the single bend control).</summary>
    private void SyncArrowBendFromSelection()
    {
        if (SelectedAnnotation is not { Kind: AnnotationKind.Arrow } arrow) return;
        if (Style.ArrowBend == arrow.ArrowBend) return;
        syncingStyle = true;
        // The flag keeps this display update from being treated as a user edit of the arrow's
        // bend.
        Style = Style with { ArrowBend = arrow.ArrowBend };
        syncingStyle = false;
    }

    // MARK: - Text copy

    /// <summary>The current state of OCR, for the window's status label.</summary>
    public TextScan TextScan { get => textScan; private set => Set(ref textScan, value); }

    /// <summary>The most recently copied text.</summary>
    public string? CopiedText { get => copiedText; private set => Set(ref copiedText, value); }
    public bool CopiedNoticeVisible { get => copiedNoticeVisible; set => Set(ref copiedNoticeVisible, value); }

    private EditorState? interactionStart;                    // pre-interaction snapshot

    // Only edits within one second are gathered into a single undo.
    private (string Key, System.DateTime At)? lastCoalesced;

    /// <summary>
    /// Records a copied string and shows the "copied" notice only when the text changed.
    /// </summary>
    public TextHistory.Entry? NoteCopied(string text, TextHistory? history,
                                         System.Guid? replacing = null)
    {
        // Blank text is ignored entirely. With a null history the text is still noted, but no
        // entry is returned.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var entry = history?.Record(text, replacing);
        bool changed = CopiedText != text;
        CopiedText = text;
        // Copying the same string again neither re-shows the notice nor clears it.
        if (changed) CopiedNoticeVisible = true;   // only a change announces itself
        return entry;
    }

    private string? copiedText;
    private bool copiedNoticeVisible;
    private TextScan textScan = Core.TextScan.Idle;
    internal SKBitmap FlattenedImage(EditorState snapshot, out bool owned)
    {
        owned = false;
        // With no annotations the original bitmap itself is returned and owned stays false, so the
        // caller must not dispose it.
        if (snapshot.Annotations.Count == 0) return snapshot.Image;
        // Crop, padding and ratio are reset so the rendered pixels share the image's coordinate
        // space, where regions and VisibleRect are expressed. The caller disposes this bitmap.
        var flat = snapshot.Clone(); flat.CropRect = null;
        flat.Padding = new(); flat.Ratio = CanvasRatio.Auto;
        var image = Renderer.MakeImage(flat, BlurCache) ?? throw new System.IO.IOException("Failed to render image.");
        owned = true;
        return image;
    }
    private (EditorState State, RecognizedText Text)? scannedText;
    /// <summary>Starts the automatic scan off the UI thread. Manual requests join the active task.</summary>
    public void ScanText(ITextRecognitionBackend backend,
                         System.Collections.Generic.IReadOnlyList<string>? preferredLanguages = null)
    {
        // Only the Idle state starts a scan. Once a result of None or Found is shown, later calls
        // do nothing.
        if (TextScan.State != TextScanState.Idle) return;       // 결과가 남아 있으면 재스캔하지 않는다
        TextScan = TextScan.Scanning;
        // The task is kept so a whole-image RecognizeTextAsync can await it instead of running a
        // second pass.
        scanTask = ScanAsync(backend, preferredLanguages);
    }

    private System.Threading.Tasks.Task? scanTask;

    private async System.Threading.Tasks.Task ScanAsync(ITextRecognitionBackend backend,
        System.Collections.Generic.IReadOnlyList<string>? preferredLanguages)
    {
        try
        {
            var text = await RunRecognitionAsync(backend, null, preferredLanguages);
            TextScan = text.IsEmpty ? TextScan.None : TextScan.Found(text.CharacterCount);
        }
        catch (System.Exception) { TextScan = TextScan.None; }
    }

    /// <summary>
    /// Recognizes text asynchronously. Whole-image requests wait for the automatic document scan so
    /// one manual action cannot run two OCR passes over the same image at the same time.
    /// </summary>
    public async System.Threading.Tasks.Task<RecognizedText> RecognizeTextAsync(
        ITextRecognitionBackend backend, RectD? region = null,
        System.Collections.Generic.IReadOnlyList<string>? preferredLanguages = null)
    {
        // Only whole-image requests wait. When this request runs afterwards, it can reuse the
        // cached result if the content has not changed.
        if (region is null && scanTask is { IsCompleted: false } scan) await scan;
        return await RunRecognitionAsync(backend, region, preferredLanguages);
    }

    private async System.Threading.Tasks.Task<RecognizedText> RunRecognitionAsync(
        ITextRecognitionBackend backend, RectD? region,
        System.Collections.Generic.IReadOnlyList<string>? preferredLanguages)
    {
        // Working from a clone lets the user keep editing while recognition runs, because the
        // result describes the state as it was when recognition started.
        var snapshot = State.Clone();
        bool wholeVisible = region is null;
        if (wholeVisible && scannedText is { } cached
            && cached.State.HasSameContent(snapshot)) return cached.Text;
        bool owned;
        var image = FlattenedImage(snapshot, out owned);
        var area = region ?? snapshot.VisibleRect;
        try
        {
            var recognized = await System.Threading.Tasks.Task.Run(
                () => TextRecognizer.Recognize(image, backend, area, preferredLanguages));
            if (wholeVisible)
                scannedText = (snapshot, recognized);
            return recognized;
        }
        finally
        {
            // Only a bitmap rendered by FlattenedImage is disposed. The document's own image is
            // left alone.
            if (owned) image.Dispose();
        }
    }
    /// <summary>
    /// Cycles the S/M/L chip: the selected annotation's size, or — when nothing is selected —
    /// the level applied to the next one through the active tool.
    /// </summary>
    public void CycleSizeLevel()
    {
        // A selected annotation takes precedence over the active tool, so the chip resizes what is
        // selected.
        var kind = SelectedAnnotation is { } annotation ? (AnnotationKind?)annotation.Kind
                                                         : Tool.AnnotationKind();
        // A null result from CycleSize means this kind has no size levels, and the style stays as
        // it is.
        if (kind is not { } value || Style.CycleSize(value) is not { } style) return;
        // Assigning Style sends the new size to any selected annotation through StyleDidChange,
        // which records a coalesced undo step.
        Style = style;
    }
}

/// <summary>Text recognition state shown to the user.</summary>
public readonly record struct TextScan(TextScanState State, int CharacterCount = 0)
{
    public static TextScan Idle => new(TextScanState.Idle);
    public static TextScan Scanning => new(TextScanState.Scanning);
    public static TextScan None => new(TextScanState.None);
    public static TextScan Found(int characterCount) => new(TextScanState.Found, characterCount);
}
