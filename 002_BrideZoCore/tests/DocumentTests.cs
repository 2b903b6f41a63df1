/*
 * Checks EditorDocument by rendering its final image and reading pixels, and by stepping its undo
 * manager. Tests build a document from a test image and add annotations, either directly or inside
 * a Begin/End interaction. They then compare rendered bitmaps or undo state. The face-cover tests
 * call Cover with two fixed face boxes and expect one annotation per face, added as a single undo
 * step.
 */
namespace BrideZo.Core.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, so the language set by Loc.Initialize
/// stays out of tests running alongside.
/// </summary>
[Collection("Loc")]
public class DocumentTests
{
    static SKBitmap Render(EditorDocument doc) => doc.RenderFinalImage()!;

    [Theory]
    [InlineData(AnnotationKind.Rectangle)]
    [InlineData(AnnotationKind.Ellipse)]
    [InlineData(AnnotationKind.Text)]
    [InlineData(AnnotationKind.Sticker)]
    public void Each_framed_annotation_kind_paints_inside_its_frame_only(AnnotationKind kind)
    {
        var doc = new EditorDocument(TestImages.Loaded(200, 100));
        using var before = Render(doc);
        var annotation = doc.MakeAnnotation(kind);
        annotation.Frame = new RectD(100, 20, 60, 60);
        annotation.FillColor = RGBAColor.Red;
        // Text gets content and a refitted frame, and a sticker gets an image, so that these kinds
        // have something to paint.
        if (kind == AnnotationKind.Text) { annotation.Text = "HI"; annotation.RefreshTextFrame(); }
        if (kind == AnnotationKind.Sticker) annotation.Sticker = StickerSource.Image(new StickerImage(TestImages.Solid(10, 10, SKColors.Blue), "blue"));
        doc.Add(annotation);

        using var after = Render(doc);
        // The frame is read back after adding, because RefreshTextFrame can change it. It is
        // rounded outward so the scan covers every touched pixel. (10,10) lies outside and must
        // stay unchanged.
        var frame = doc.State.Annotations.Single().Frame.Integral;
        bool changedInside = false;
        for (int y = (int)frame.MinY; y < frame.MaxY; y++)
            for (int x = (int)frame.MinX; x < frame.MaxX; x++)
                changedInside |= TestImages.Differs(before, after, x, y);
        Assert.True(changedInside);
        Assert.False(TestImages.Differs(before, after, 10, 10));
    }

    [Fact]
    public void Arrow_and_polygon_paint_along_their_points()
    {
        var doc = new EditorDocument(TestImages.Loaded(200, 100));
        var arrow = doc.MakeAnnotation(AnnotationKind.Arrow);
        arrow.Points = [new PointD(20, 50), new PointD(180, 50)];
        var polygon = doc.MakeAnnotation(AnnotationKind.Polygon);
        polygon.Points = [new PointD(20, 10), new PointD(60, 10), new PointD(40, 30)];
        doc.Add(arrow);
        doc.Add(polygon);

        using var image = Render(doc);
        // (100,50) is on the arrow from x 20 to 180, and (40,10) is on the polygon's top edge.
        // (100,90) is away from both, where the white test image shows.
        Assert.NotEqual(SKColors.White, image.GetPixel(100, 50));
        Assert.NotEqual(SKColors.White, image.GetPixel(40, 10));
        Assert.Equal(SKColors.White, image.GetPixel(100, 90));
    }

    [Theory]
    [InlineData(BlurStyle.Gaussian)]
    [InlineData(BlurStyle.Pixelate)]
    public void Blur_censors_the_region_and_leaves_the_rest(BlurStyle style)
    {
        // A checkerboard makes blurring visible, because mixed pixels fall between black and
        // white.
        var doc = new EditorDocument(new LoadedImage(TestImages.Checker(200, 100), 1, "checker"));
        var blur = doc.MakeAnnotation(AnnotationKind.Blur);
        blur.BlurStyle = style;
        blur.Frame = new RectD(60, 20, 80, 60);
        doc.Add(blur);

        using var image = Render(doc);
        // Inside the 60..140 × 20..80 frame, two neighbouring pixels both read mid-grey. At y 10,
        // above the frame, neighbours stay pure black and white.
        Assert.InRange(image.GetPixel(100, 50).Red, 60, 195);
        Assert.InRange(image.GetPixel(101, 50).Red, 60, 195);
        Assert.Equal(SKColors.Black, image.GetPixel(100, 10));
        Assert.Equal(SKColors.White, image.GetPixel(101, 10));
    }

    [Fact]
    public void Crop_ratio_and_padding_give_the_canvas_size()
    {
        var doc = new EditorDocument(TestImages.Loaded(200, 100));
        doc.Tool = Tool.Crop;
        Assert.Equal(new RectD(0, 0, 200, 100), doc.CropDraft);
        doc.CropDraft = new RectD(-10.5, 20.2, 200, 100);
        // The draft spans x -10.5..189.5 and y 20.2..120.2. The 200×100 image clips it to 0..189.5
        // and 20.2..100, and rounding outward gives (0,20,190,80). Applying also returns to the
        // select tool.
        doc.ApplyCrop();
        Assert.Equal(Tool.Select, doc.Tool);
        Assert.Equal(new RectD(0, 20, 190, 80), doc.State.CropRect);

        doc.SetRatio(CanvasRatio.Fixed(1, 1));
        // A 1:1 ratio on the 190×80 crop gives 190×190. A fixed Size gives exactly 400×300,
        // whatever the crop.
        using (var square = Render(doc)) Assert.Equal((190, 190), (square.Width, square.Height));
        doc.SetRatio(CanvasRatio.Size(400, 300));
        using (var sized = Render(doc)) Assert.Equal((400, 300), (sized.Width, sized.Height));
        doc.SetRatio(CanvasRatio.Auto);
        // Back on Auto, 10 on each side makes 190+20 by 80+20, and (2,2) lies in the red band.
        doc.SetPadding(new CanvasPadding(true, 10, RGBAColor.Red));
        using var padded = Render(doc);
        Assert.Equal((210, 100), (padded.Width, padded.Height));
        Assert.Equal(RGBAColor.Red.ToSKColor(), padded.GetPixel(2, 2));
    }

    [Fact]
    public void Crop_that_misses_the_image_keeps_crop_mode_and_cancel_records_nothing()
    {
        var doc = new EditorDocument(TestImages.Loaded(200, 100));
        doc.Tool = Tool.Crop;
        // The draft lies wholly outside the 200×100 image, so applying changes nothing and the
        // tool stays on crop.
        doc.CropDraft = new RectD(300, 300, 50, 50);
        doc.ApplyCrop();
        Assert.Equal(Tool.Crop, doc.Tool);
        doc.CancelCrop();
        Assert.Null(doc.CropDraft);
        Assert.False(doc.UndoManager.CanUndo);
    }

    [Fact]
    public void Undo_and_redo_carry_the_step_names()
    {
        Loc.Initialize(AppLanguage.Ko);
        var doc = new EditorDocument(TestImages.Loaded());
        var rect = doc.MakeAnnotation(AnnotationKind.Rectangle);
        rect.Frame = new RectD(10, 10, 20, 20);
        doc.Add(rect);
        doc.SetRatio(CanvasRatio.Fixed(1, 1));

        // The last recorded step is the ratio change, named in Korean.
        Assert.Equal("비율 변경", doc.UndoManager.UndoActionName);
        doc.UndoManager.Undo();
        Assert.Equal(CanvasRatio.Auto, doc.Ratio);
        Assert.Equal("비율 변경", doc.UndoManager.RedoActionName);
        doc.UndoManager.Undo();
        Assert.Empty(doc.State.Annotations);
        // Redo restores the annotation, but the ratio step is still ahead. CanRedo stays true
        // until a new SetRatio discards it.
        doc.UndoManager.Redo();
        Assert.Single(doc.State.Annotations);
        Assert.True(doc.UndoManager.CanRedo);
        doc.SetRatio(CanvasRatio.Fixed(2, 1));
        Assert.False(doc.UndoManager.CanRedo);
    }

    [Fact]
    public void Watermark_is_drawn_only_for_a_document_that_has_one()
    {
        using var plain = Render(new EditorDocument(TestImages.Loaded(600, 300)));
        using var marked = Render(new EditorDocument(TestImages.Loaded(600, 300), Watermark.Text));
        // The pill must fit inside the image, its centre pixel must change, and the corner at
        // (5,5) must not.
        var pill = Watermark.PillRect(Watermark.Text, new RectD(0, 0, 600, 300), Watermark.DefaultPosition).Integral;
        Assert.True(pill.MaxX <= 600 && pill.MaxY <= 300);
        Assert.True(TestImages.Differs(plain, marked, (int)pill.MidX, (int)pill.MidY));
        Assert.False(TestImages.Differs(plain, marked, 5, 5));
    }

    [Fact]
    public void Select_tool_hit_tests_moves_by_dragging_a_handle_and_undoes_in_one_step()
    {
        var doc = new EditorDocument(TestImages.Loaded());
        var rect = doc.MakeAnnotation(AnnotationKind.Rectangle);
        rect.Frame = new RectD(10, 10, 40, 40);
        doc.Add(rect);
        // (10,30) is on the rectangle's left edge, within the 4-unit tolerance. (150,80) is far
        // away.
        Assert.Equal(rect.Id, doc.HitTest(new PointD(10, 30), 4)?.Id);
        Assert.Null(doc.HitTest(new PointD(150, 80), 4));

        var corner = doc.SelectedAnnotation!.Handles(20).First(h => h.Handle.Kind == HandleKind.Corner);
        // Begin and End turn the Modify calls between them into one undo step named by End, so one
        // Undo restores 10,10,40,40.
        doc.BeginInteraction();
        doc.Modify(rect.Id, a => a.CopyFrom(a.Dragging(corner.Handle, new PointD(corner.Point.X - 10, corner.Point.Y - 10))));
        doc.EndInteraction("resize");
        Assert.NotEqual(new RectD(10, 10, 40, 40), doc.SelectedAnnotation!.Frame);
        doc.UndoManager.Undo();
        Assert.Equal(new RectD(10, 10, 40, 40), doc.SelectedAnnotation!.Frame);

        doc.BeginInteraction();
        doc.Modify(rect.Id, a => a.Translate(5, 0));
        // Cancelling rolls back the edits made since Begin, so the 5-unit move leaves X at 10.
        doc.CancelInteraction();
        Assert.Equal(10, doc.SelectedAnnotation!.Frame.X);
    }

    [Fact]
    public void A_drawn_shape_is_one_undo_step_and_a_dropped_one_leaves_nothing()
    {
        var doc = new EditorDocument(TestImages.Loaded());
        doc.Tool = Tool.Polygon;
        var polygon = doc.MakeAnnotation(AnnotationKind.Polygon);
        polygon.Points = [new PointD(10, 10)];
        // The transient polygon and both point edits become one step: after one Undo nothing is
        // left to undo.
        doc.BeginInteraction();
        doc.AddTransient(polygon);
        doc.Modify(polygon.Id, a => a.Points.Add(new PointD(50, 10)));
        doc.Modify(polygon.Id, a => a.Points.Add(new PointD(30, 40)));
        doc.EndInteraction("add");
        Assert.Equal(3, doc.State.Annotations.Single().Points.Count);
        doc.UndoManager.Undo();
        Assert.Empty(doc.State.Annotations);
        Assert.False(doc.UndoManager.CanUndo);

        var click = doc.MakeAnnotation(AnnotationKind.Rectangle);
        doc.BeginInteraction();
        doc.AddTransient(click);
        doc.RemoveTransient(click.Id);
        // Adding and then removing a transient shape, as for a click without a drag, leaves no
        // annotation, no selection and no undo step.
        doc.CancelInteraction();
        Assert.Empty(doc.State.Annotations);
        Assert.Null(doc.Selection);
        Assert.False(doc.UndoManager.CanUndo);
    }

    [Fact]
    public void Drawing_tools_drop_the_selection_and_creation_after_a_selection_restores_the_tool_defaults()
    {
        var doc = new EditorDocument(TestImages.Loaded());
        var outline = doc.MakeAnnotation(AnnotationKind.Rectangle);
        outline.LineWidth = 8;
        doc.Add(outline);
        doc.Tool = Tool.Select;
        // The select tool keeps the just-added annotation selected; a drawing tool clears the
        // selection.
        Assert.Equal(outline.Id, doc.Selection);
        doc.Tool = Tool.FilledRectangle;
        Assert.Null(doc.Selection);
        doc.Select(outline.Id);
        // Selecting loads the annotation's own style into Style. PrepareForCreation then restores
        // the filled-rectangle defaults: fill on, width 0.
        Assert.Equal((false, 8.0), (doc.Style.FillEnabled, doc.Style.LineWidth));
        doc.PrepareForCreation();
        Assert.Equal((true, 0.0), (doc.Style.FillEnabled, doc.Style.LineWidth));
    }

    [Fact]
    public void Filled_rectangle_tool_fills_without_outline_and_size_cycles_only_for_sized_kinds()
    {
        var doc = new EditorDocument(TestImages.Loaded());
        doc.Tool = Tool.FilledRectangle;
        Assert.True(doc.Style.FillEnabled);
        Assert.Equal(0, doc.Style.LineWidth);
        doc.Tool = Tool.Arrow;
        var width = doc.Style.LineWidth;
        // Arrow has size levels, so cycling changes the width. Blur has none, so CycleSize returns
        // null.
        doc.CycleSizeLevel();
        Assert.NotEqual(width, doc.Style.LineWidth);
        Assert.Null(doc.Style.CycleSize(AnnotationKind.Blur));
    }
}

public class FaceCoverTests
{
    static readonly RectD[] Faces = [new(10, 10, 20, 20), new(100, 40, 30, 30)];

    [Fact]
    public void Each_cover_kind_covers_every_face_in_one_undo_step()
    {
        var blue = StickerSource.Image(new StickerImage(TestImages.Solid(10, 10, SKColors.Blue), "blue"));
        (FaceCover Cover, AnnotationKind Kind)[] covers =
        [
            (FaceCover.FilledEllipse, AnnotationKind.Ellipse),
            (new FaceCover.Blur(BlurStyle.Pixelate), AnnotationKind.Blur),
            (new FaceCover.Sticker(blue), AnnotationKind.Sticker),
            (new FaceCover.RandomStickers([StickerSource.Emoji("😀"), StickerSource.Emoji("🐶")]), AnnotationKind.Sticker),
        ];
        foreach (var (cover, kind) in covers)
        {
            var doc = new EditorDocument(TestImages.Loaded(200, 100));
            doc.Cover(Faces, cover);
            Assert.Equal(2, doc.State.Annotations.Count);
            Assert.All(doc.State.Annotations, a => Assert.Equal(kind, a.Kind));
            // Covers follow face order, so the second annotation is centred on the second face.
            Assert.Equal(Faces[1].Center, doc.State.Annotations[1].Center);
            doc.UndoManager.Undo();
            Assert.Empty(doc.State.Annotations);
            Assert.False(doc.UndoManager.CanUndo);
        }
    }

    [Fact]
    public void Filled_ellipse_and_blur_take_the_face_box_and_an_empty_pool_adds_nothing()
    {
        var doc = new EditorDocument(TestImages.Loaded(200, 100));
        doc.Cover(Faces, FaceCover.FilledEllipse);
        Assert.Equal(Faces[0], doc.State.Annotations[0].Frame);
        Assert.NotNull(doc.State.Annotations[0].FillColor);
        doc.Cover(Faces, new FaceCover.Blur(BlurStyle.Gaussian));
        // The second Cover appends after the two ellipses, so the blurs sit at indices 2 and 3.
        Assert.Equal(BlurStyle.Gaussian, doc.State.Annotations[3].BlurStyle);

        var empty = new EditorDocument(TestImages.Loaded(200, 100));
        // An empty sticker pool adds nothing and records no step.
        empty.Cover(Faces, new FaceCover.RandomStickers([]));
        Assert.False(empty.UndoManager.CanUndo);
    }
}
