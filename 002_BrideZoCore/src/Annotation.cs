/*
 * Holds one editable canvas shape and the geometry the editor needs for it. Frame-backed kinds
 * (rectangle, ellipse, text, blur, sticker) keep a Frame plus a Rotation about its center, while
 * arrows and polygons keep their own Points. Handles lists the draggable spots. Dragging applies a
 * pointer position for one of those handles to a Clone and returns it, leaving the instance it is
 * called on unchanged. Contains and SelectionOutline serve selection, and ArrowControlPoint,
 * ArrowPoint, ArrowTangent and ArrowShape turn a two-point arrow and its ArrowBend into a
 * quadratic curve and a filled outline, using the rotation and distance helpers in GeometryMath.
 */
namespace BrideZo.Core;

/// <summary>Kind-specific rules for what an annotation supports.</summary>
public static class AnnotationKindExtensions
{
    /// <summary>Kinds whose geometry is <see cref="Annotation.Frame"/> (plus rotation), while
    /// stroke-backed kinds carry it in <see cref="Annotation.Points"/>.</summary>
    public static bool UsesFrame(this AnnotationKind k) => k is not (AnnotationKind.Arrow or AnnotationKind.Polygon);

    /// <summary>Kinds that can spin on canvas: rectangle, ellipse, text and sticker.
    /// Arrow and polygon edit their own points, so they stay put.</summary>
    public static bool CanRotate(this AnnotationKind k) => k is AnnotationKind.Rectangle or AnnotationKind.Ellipse
                                                                or AnnotationKind.Text or AnnotationKind.Sticker;

    /// <summary>Kinds that are resized only from a corner, holding the aspect ratio.</summary>
    public static bool PreservesAspect(this AnnotationKind k) => k is AnnotationKind.Text or AnnotationKind.Sticker;

    /// <summary>Kinds with their own measure along each direction (a text block's
    /// width against its height), resized from all four edge midpoints
    /// as well rather than from the corners alone.</summary>
    public static bool HasEdgeHandles(this AnnotationKind k) => k is AnnotationKind.Text;

    /// <summary>Kinds whose body can be filled.</summary>
    public static bool CanFill(this AnnotationKind k) => k is AnnotationKind.Rectangle or AnnotationKind.Ellipse or AnnotationKind.Polygon or AnnotationKind.Text;

    /// <summary>Kinds drawn as a line or frame of a given thickness.</summary>
    public static bool HasLineWidth(this AnnotationKind k) => k is AnnotationKind.Arrow or AnnotationKind.Rectangle or AnnotationKind.Ellipse or AnnotationKind.Polygon;

    /// <summary>Kinds that can be drawn with an outline of their own.</summary>
    public static bool HasOutline(this AnnotationKind k) => k is AnnotationKind.Arrow or AnnotationKind.Text;
}

/// <summary>One annotation. <see cref="Clone"/> snapshots it so the undo log keeps
/// its states independent of the live object.</summary>
public sealed class Annotation : IEquatable<Annotation>
{
    /// <summary>
    /// Bound on ArrowBend, enforced by BendDragging. The curve's midpoint sits half as far off the
    /// chord as the control point, so 1.2 lets the control point stray 1.2 chord lengths from the
    /// chord's midpoint and the drawn midpoint 0.6; on a 200 px arrow that is 240 px and 120 px.
    /// </summary>
    public const double ArrowBendLimit = 1.2;

    /// <summary>
    /// Compared in Equals and the only input to GetHashCode; Clone and CopyFrom both carry it over,
    /// so a snapshot shares the live object's Id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Decides which geometry is authoritative: UsesFrame kinds read Frame and Rotation, arrows and
    /// polygons read Points, and Contains, Handles and SelectionOutline all branch on it.
    /// </summary>
    public AnnotationKind Kind { get; set; }

    /// <summary>For <see cref="AnnotationKind.Rectangle"/>, <c>Ellipse</c> and
    /// <c>Text</c> — the body's center is the frame's.</summary>
    public RectD Frame { get; set; } = RectD.Zero;

    /// <summary>
    /// Positive values turn clockwise on screen because GeometryMath.Rotate applies the standard
    /// matrix on a Y-down canvas; Contains undoes it by rotating the pointer by the negated angle.
    /// </summary>
    public double Rotation { get; set; } // radians, about Frame's center; canvas frames Y downward

    /// <summary>Two points for <see cref="AnnotationKind.Arrow"/> (tail, tip),
    /// or any number for <see cref="AnnotationKind.Polygon"/> (straight corner to corner).</summary>
    public List<PointD> Points { get; set; } = new();

    /// <summary>How far a two-point <see cref="AnnotationKind.Arrow"/>'s body bows sideways,
    /// measured along its unit normal (to the right of its travel direction) as a fraction of
    /// the endpoints' distance: positive bulges right, negative curves left. 0 is a straight
    /// line, and the bend handle works within ±<see cref="ArrowBendLimit"/>.</summary>
    public double ArrowBend { get; set; }

    public RGBAColor StrokeColor { get; set; } = RGBAColor.Red;

    /// <summary>
    /// Null means hollow: Contains then hits only the stroke band of a rectangle, ellipse or
    /// polygon, while any non-null color makes the whole interior hittable.
    /// </summary>
    public RGBAColor? FillColor { get; set; }

    /// <summary>
    /// Drives the hit bands in Contains (half of it for frames and polygons, 1.5 times it for
    /// arrows) and the arrow's head length and tapering body width.
    /// </summary>
    public double LineWidth { get; set; } = 4;

    public double CornerRadius { get; set; }

    /// <summary>0 to 1 — overall transparency, the canvas-layer alternative to mixing
    /// <see cref="StrokeColor"/> or a fill's alpha by hand.</summary>
    public double Opacity { get; set; } = 1;

    public string Text { get; set; } = "";

    /// <summary>
    /// Scaled with the frame by aspect-preserving corner drags, and held at 1 or more there.
    /// </summary>
    public double FontSize { get; set; } = 32;

    public bool Bold { get; set; } = true;

    /// <summary>Width/height added past the text's own measured bounds, set by dragging
    /// the edge handles. Zero keeps the frame snug to the text.</summary>
    public SizeD TextExtraSize { get; set; } = SizeD.Zero;

    /// <summary>Outline thickness; 0 draws none.</summary>
    public double OutlineWidth { get; set; }

    public RGBAColor? OutlineColor { get; set; }

    public BlurStyle BlurStyle { get; set; }

    public double BlurAmount { get; set; } = 16;

    /// <summary>What a <see cref="AnnotationKind.Sticker"/> shows.</summary>
    public StickerSource? Sticker { get; set; }

    /// <summary>
    /// Only Kind is set; every other member starts at its initializer, so a new annotation has a
    /// fresh Id, a red stroke 4 wide, full opacity, a zero Frame and no Points.
    /// </summary>
    public Annotation(AnnotationKind kind) => Kind = kind;

    /// <summary>Snapshot for the undo log: <see cref="Points"/> gets its own
    /// storage so later edits of the live instance can't leak into the recorded one.</summary>
    public Annotation Clone()
    {
        // MemberwiseClone copies every field, Id included, but leaves the copy pointing at the
        // same Points list; replacing that list keeps Dragging's edits on the copy away from the
        // original.
        var copy = (Annotation)MemberwiseClone();
        copy.Points = new List<PointD>(Points);
        return copy;
    }

    // Value equality over every field; Points are compared element by element.
    // GetHashCode uses Id alone.
    public bool Equals(Annotation? o)
    {
        if (ReferenceEquals(this, o)) return true;
        if (o is null) return false;
        // The tuple comparison applies == pair by pair, and Points needs SequenceEqual because
        // List equality compares references. Id takes part, so two shapes that look identical but
        // carry different Ids are unequal, which keeps the Id-only GetHashCode consistent with
        // Equals.
        return (Id, Kind, Frame, Rotation, ArrowBend, StrokeColor, LineWidth, CornerRadius, Opacity, Text, FontSize, Bold, TextExtraSize, BlurStyle, BlurAmount)
            == (o.Id, o.Kind, o.Frame, o.Rotation, o.ArrowBend, o.StrokeColor, o.LineWidth, o.CornerRadius, o.Opacity, o.Text, o.FontSize, o.Bold, o.TextExtraSize, o.BlurStyle, o.BlurAmount)
            && Points.SequenceEqual(o.Points)
            && FillColor == o.FillColor && OutlineColor == o.OutlineColor && OutlineWidth == o.OutlineWidth
            && Equals(Sticker, o.Sticker);
    }

    /// <summary>
    /// A non-Annotation argument becomes null through the as cast and so compares unequal.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as Annotation);

    public override int GetHashCode() => Id.GetHashCode();

    /// <summary>
    /// The pivot for Rotation, Corners, the rotate handle and the resize math in Dragging; it
    /// follows Frame only, not Points.
    /// </summary>
    public PointD Center => new(Frame.MidX, Frame.MidY);

    public void CopyFrom(Annotation o)
    {
        // Overwrites every member, Id included, so afterwards this instance equals o under Equals
        // while remaining a distinct object; Points gets a new list so the two stay independent.
        Id = o.Id;
        Kind = o.Kind;
        Frame = o.Frame;
        Rotation = o.Rotation;
        Points = new List<PointD>(o.Points);
        ArrowBend = o.ArrowBend;
        StrokeColor = o.StrokeColor;
        FillColor = o.FillColor;
        LineWidth = o.LineWidth;
        CornerRadius = o.CornerRadius;
        Opacity = o.Opacity;
        OutlineColor = o.OutlineColor;
        OutlineWidth = o.OutlineWidth;
        Text = o.Text;
        FontSize = o.FontSize;
        Bold = o.Bold;
        TextExtraSize = o.TextExtraSize;
        BlurStyle = o.BlurStyle;
        BlurAmount = o.BlurAmount;
        Sticker = o.Sticker;
    }

    /// <summary>The body's rectangle corners transformed by <see cref="Rotation"/> (drawing order —
    /// a quadrilateral when rotated).</summary>
    public PointD[] Corners()
    {
        // Corners come out top-left, top-right, bottom-right, bottom-left in unrotated Y-down
        // terms; Handles numbers its Corner handles in this order and Dragging takes (i + 2) % 4
        // as the corner opposite i.
        var center = Center;
        var corners = new[]
        {
            new PointD(Frame.MinX, Frame.MinY),
            new PointD(Frame.MaxX, Frame.MinY),
            new PointD(Frame.MaxX, Frame.MaxY),
            new PointD(Frame.MinX, Frame.MaxY),
        };
        for (var i = 0; i < corners.Length; i++) corners[i] = GeometryMath.Rotate(corners[i], center, Rotation);
        return corners;
    }

    /// <summary>Pan every geometric joint.</summary>
    public void Translate(double dx, double dy)
    {
        // Frame and Points both shift whatever the kind, so the representation a kind doesn't use
        // stays aligned with the one it does.
        Frame = new RectD(Frame.X + dx, Frame.Y + dy, Frame.Width, Frame.Height);
        Points = Points.Select(p => new PointD(p.X + dx, p.Y + dy)).ToList();
    }

    private static List<PointD> BoundingCorners(IReadOnlyList<PointD> pts)
    {
        // An empty stroke yields an empty outline instead of letting Min and Max throw on an empty
        // sequence.
        if (pts.Count == 0) return new List<PointD>();
        var xMin = pts.Min(p => p.X);
        var xMax = pts.Max(p => p.X);
        var yMin = pts.Min(p => p.Y);
        var yMax = pts.Max(p => p.Y);
        // Axis-aligned, in the same corner order as Corners, so both outline forms can be drawn
        // the same way.
        return new List<PointD> { new(xMin, yMin), new(xMax, yMin), new(xMax, yMax), new(xMin, yMax) };
    }

    /// <summary>Selection outline — the frame's own corners for rectangle-backed kinds
    /// (<see cref="Rotation"/> applies), or the stroke's plain bounding box otherwise.</summary>
    public List<PointD> SelectionOutline() => Kind.UsesFrame()
        ? Corners().ToList()
        : Kind == AnnotationKind.Arrow ? BoundingCorners(ArrowPolyline())
        : BoundingCorners(Points);

    /// <summary>Hit-testing, for the selection tool: whether <paramref name="point"/>
    /// lands on the annotation's actual footprint at all (body, outline band, arrow
    /// band, or — for a polygon — inside a filled polygon).</summary>
    public bool Contains(PointD point, double tolerance)
    {
        // The tolerance widens every test: it pads frame bounds and is added to the half-stroke
        // band of rectangles, ellipses and polygons and to the arrow's reach.
        var x = tolerance;
        switch (Kind)
        {
            case AnnotationKind.Arrow:
            {
                if (Points.Count < 2) return false;
                var outline = ArrowPolyline();
                // Measured from the sampled centerline, so a bent arrow is hit where it is drawn;
                // with LineWidth 4 and tolerance 3, a point up to 9 px off the curve hits.
                var threshold = x + LineWidth * 1.5;
                for (var i = 0; i + 1 < outline.Count; i++)
                    if (GeometryMath.DistanceToSegment(point, outline[i], outline[i + 1]) <= threshold) return true;
                return false;
            }
            case AnnotationKind.Text:
            case AnnotationKind.Blur:
            case AnnotationKind.Sticker:
            {
                // Rotated back to the body's own (unrotated) space before the rectangle test.
                var q = GeometryMath.Rotate(point, Center, -Rotation);
                // Negative insets grow the frame by the tolerance on every side; with the rotation
                // undone, a rotated body is hit exactly within its drawn quadrilateral.
                return Frame.InsetBy(-x, -x).Contains(q);
            }
            case AnnotationKind.Rectangle:
            {
                var q = GeometryMath.Rotate(point, Center, -Rotation);
                if (FillColor != null) return Frame.InsetBy(-x, -x).Contains(q);
                // Example: a 100×60 frame with LineWidth 4 and tolerance 3 gives band 5, an outer
                // box of 110×70 and a hole of 90×50; a point 4 px inside an edge hits, one 10 px
                // inside misses.
                var band = x + LineWidth / 2;
                // Inside the outer edge of the stroke band, outside its inner edge.
                var outer = Frame.InsetBy(-band, -band);
                var inner = Frame.InsetBy(band, band);
                // When the frame is too thin for the hole, inner ends up with no positive width or
                // height, and the whole outer box counts as stroke.
                return outer.Contains(q) && (inner.Width <= 0 || inner.Height <= 0 || !inner.Contains(q));
            }
            case AnnotationKind.Ellipse:
            {
                var q = GeometryMath.Rotate(point, Center, -Rotation);

                // Semi-axes for an ellipse whose bounding box is the frame.
                var a = Frame.Width / 2;
                var b = Frame.Height / 2;
                bool Inside(double rx, double ry)
                {
                    if (rx <= 0 || ry <= 0) return false; // an empty ellipse encloses nothing
                    // Dividing by the semi-axes maps the ellipse onto a unit circle, so the test
                    // becomes px² + py² ≤ 1.
                    var px = (q.X - Frame.MidX) / rx;
                    var py = (q.Y - Frame.MidY) / ry;
                    return px * px + py * py <= 1;
                }

                if (FillColor != null) return Inside(a + x, b + x);
                var band = x + LineWidth / 2;
                // Example: a 100×60 ellipse with band 5 hits between semi-axes 55/35 and 45/25; if
                // either semi-axis is no larger than the band, the inner test is false and the
                // whole outer ellipse counts.
                return Inside(a + band, b + band) && !Inside(a - band, b - band); // between inner and outer boundaries
            }
            case AnnotationKind.Polygon:
            {
                if (Points.Count < 2) return false;
                var band = x + LineWidth / 2;
                // The modulo adds the closing edge from the last point back to the first, so the
                // outline is tested as closed; with two points that edge just retraces the first
                // one.
                for (var i = 0; i < Points.Count; i++)
                    if (GeometryMath.DistanceToSegment(point, Points[i], Points[(i + 1) % Points.Count]) <= band) return true;
                // Filled polygons are also hit anywhere inside, which takes at least three points
                // to enclose an area.
                return FillColor != null && Points.Count >= 3 && PolygonContains(Points, point);
            }
            default:
                return false;
        }
    }

    private static bool PolygonContains(IReadOnlyList<PointD> pts, PointD p)
    {
        // Even-odd ray cast: each edge that straddles p's horizontal line to the right of p flips
        // the answer, so an odd number of crossings means inside.
        var inside = false;
        for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
        {
            var a = pts[i];
            var b = pts[j];
            // The first comparison ensures a.Y and b.Y differ before && reaches the division, so a
            // horizontal edge never divides by zero; the right-hand side is the X where the edge
            // meets p's line.
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>Handle origin points for the canvas view to draw and hit-test against.
    /// <paramref name="rotateOffset"/> pushes the rotation handle further above the frame.</summary>
    public List<(Handle Handle, PointD Point)> Handles(double rotateOffset)
    {
        // An arrow gets its bend handle on the curve's midpoint plus one handle per endpoint.
        if (Kind == AnnotationKind.Arrow && Points.Count >= 2) return new()
        {
            (Handle.Bend, ArrowPoint(0.5)),
            (Handle.Point(0), Points[0]),
            (Handle.Point(1), Points[1]),
        };
        // Polygons, and an arrow with fewer than two points, get one Point handle per vertex,
        // indexed as in Points so Dragging moves that vertex.
        if (!Kind.UsesFrame()) return Points.Select((p, i) => (Handle.Point(i), p)).ToList();

        var list = new List<(Handle, PointD)>();
        var corners = Corners();
        // Dragging resizes about the corner opposite the dragged one, at index (i + 2) % 4.
        for (var i = 0; i < corners.Length; i++) list.Add((Handle.Corner(i), corners[i]));
        var center = Center;
        if (Kind.HasEdgeHandles())
        {
            // Edge handles are numbered top, right, bottom, left in unrotated space, matching the
            // directions Dragging assigns to edges 0 to 3, and are then rotated with the shape.
            var edges = new[]
            {
                new PointD(Frame.MidX, Frame.MinY), // toward the top side when unrotated
                new PointD(Frame.MaxX, Frame.MidY),
                new PointD(Frame.MidX, Frame.MaxY), // toward the bottom
                new PointD(Frame.MinX, Frame.MidY),
            };
            for (var i = 0; i < edges.Length; i++)
                list.Add((Handle.Edge(i), GeometryMath.Rotate(edges[i], center, Rotation)));
        }
        if (Kind.CanRotate())
        {
            // Placed rotateOffset above the top edge's midpoint before rotating, so at zero
            // rotation it sits straight above the center; Dragging's +π/2 makes that position read
            // as angle 0.
            var direction = new PointD(Frame.MidX, Frame.MinY - rotateOffset);
            list.Add((Handle.Rotate, GeometryMath.Rotate(direction, center, Rotation)));
        }
        return list;
    }

    /// <summary>Applies one drag step and returns an edited copy (the caller swaps it
    /// into the scene in place of the rendered instance).</summary>
    public Annotation Dragging(Handle handle, PointD p, bool snap = false)
    {
        // All edits go to this clone; a handle that doesn't apply to the kind, such as Bend on a
        // rectangle or Edge on a sticker, falls through the switch and returns an unchanged copy.
        var copy = Clone();
        var center = Center;
        switch (handle.Kind)
        {
            // Checking Index against Points makes an out-of-range Point handle leave the copy as
            // it is.
            case HandleKind.Point when handle.Index is var i && i >= 0 && i < copy.Points.Count:
            {
                var target = p;
                // Shift: an arrow's free end clicks onto the nearest 45° ray from its other end.
                if (snap && Kind == AnnotationKind.Arrow && copy.Points.Count == 2)
                {
                    var anchor = copy.Points[1 - i];
                    var raw = Math.Atan2(p.Y - anchor.Y, p.X - anchor.X);
                    const double step = Math.PI / 4;
                    // Example: anchor (0, 0) and pointer (100, 30) give about 0.29 rad, or 0.37
                    // steps, which rounds to 0, so the end lands at (104.4, 0), keeping the
                    // pointer's distance from the anchor.
                    var angle = GeometryMath.RoundAway(raw / step) * step;
                    var length = GeometryMath.Distance(p, anchor);
                    target = new PointD(anchor.X + length * Math.Cos(angle), anchor.Y + length * Math.Sin(angle));
                }
                copy.Points[i] = target;
                break;
            }
            case HandleKind.Bend when Kind == AnnotationKind.Arrow:
                // Here snap widens the band that falls back to a straight line rather than
                // snapping an angle.
                copy.ArrowBend = BendDragging(p, snap);
                break;
            case HandleKind.Rotate:
            {
                // Angle from center to the handle, around the shape's own "up".
                var angle = Math.Atan2(p.Y - center.Y, p.X - center.X) + Math.PI / 2;
                if (snap)
                {
                    const double step = Math.PI / 12; // 15°
                    // An angle exactly halfway, such as 7.5°, rounds away from zero to 15°.
                    angle = GeometryMath.RoundAway(angle / step) * step;
                }
                copy.Rotation = angle;
                break;
            }
            case HandleKind.Corner:
            {
                // The opposite corner stays put. Rotation is undone first so a rotated
                // shape's handles track the cursor naturally.
                var i = handle.Index;
                var corners = Corners();
                // Corners runs round the rectangle in order, so corner i and corner (i + 2) % 4
                // lie on one diagonal.
                var pivot = corners[(i + 2) % 4]; // the point the resize is measured from
                if (Kind.PreservesAspect())
                {
                    var diag0 = GeometryMath.Distance(corners[i], pivot);
                    // A zero-size frame has no diagonal to compare against, so the drag returns
                    // the copy unchanged.
                    if (diag0 <= 0) return copy;
                    // Scale uniformly about the pivot by how far the pointer is from it compared
                    // with the dragged corner, with a floor so the body can't collapse to nothing.
                    var scale = Math.Max(0.05, GeometryMath.Distance(p, pivot) / diag0);
                    // Scaling the center about the pivot keeps the pivot fixed. Example: a 100×50
                    // frame with the pointer twice as far from the pivot as the dragged corner
                    // gives scale 2 and a 200×100 frame whose center is twice as far out.
                    var newCenter = new PointD(pivot.X + (center.X - pivot.X) * scale,
                                               pivot.Y + (center.Y - pivot.Y) * scale);
                    var newSize = new SizeD(Frame.Width * scale, Frame.Height * scale);
                    copy.Frame = new RectD(newCenter.X - newSize.Width / 2, newCenter.Y - newSize.Height / 2,
                                           newSize.Width, newSize.Height);
                    if (Kind == AnnotationKind.Text)
                    {
                        copy.FontSize = Math.Max(1, FontSize * scale);
                        copy.TextExtraSize = new SizeD(TextExtraSize.Width * scale, TextExtraSize.Height * scale);
                        // Text then re-measures its frame from the scaled font and extra size
                        // around the new center, so the final frame follows TextLayout rather than
                        // the exact scale.
                        copy.RefreshTextFrame(keepingCenter: true);
                    }
                }
                else
                {
                    // The new center: halfway between the pointer and the pivot corner.
                    var pMid = new PointD((p.X + pivot.X) / 2, (p.Y + pivot.Y) / 2);
                    // The pointer-to-pivot vector is turned back into the shape's own axes, where
                    // its components are the new width and height; Abs lets the pointer cross the
                    // pivot without a negative size, and Rotation is kept.
                    var local = GeometryMath.Rotate(new PointD(p.X - pivot.X, p.Y - pivot.Y), PointD.Zero, -Rotation);
                    var newSize = new SizeD(Math.Max(1, Math.Abs(local.X)), Math.Max(1, Math.Abs(local.Y)));
                    // Example: pivot (0, 0), pointer (100, 50) and no rotation give a 100×50 frame
                    // centered at (50, 25), so the pivot corner stays at the origin.
                    copy.Frame = new RectD(pMid.X - newSize.Width / 2, pMid.Y - newSize.Height / 2, newSize.Width, newSize.Height);
                }
                break;
            }
            case HandleKind.Edge when Kind.HasEdgeHandles():
            {
                // The direction that edge's dot sits versus the frame's own center,
                // taking the rotation into account.
                var edge = handle.Index;
                // These are the frame's own axes; with Y down, up at zero rotation is (0, 1), so
                // edge 0 (top) uses −up and edge 2 (bottom) uses up.
                var right = new PointD(Math.Cos(Rotation), Math.Sin(Rotation));
                var up = new PointD(-Math.Sin(Rotation), Math.Cos(Rotation));
                var edgeDirection = edge switch
                {
                    0 => new PointD(-up.X, -up.Y),
                    1 => right,
                    2 => up,
                    _ => new PointD(-right.X, -right.Y),
                };
                var vertical = edge is 1 or 3; // the right and left handles stretch the width
                // The frame's current span along the handle's direction: width for the right and
                // left handles, height for top and bottom.
                var side = vertical ? Frame.Width : Frame.Height;
                var textSize = TextLayout.FrameSize(Text, FontSize, Bold);
                var measure = vertical ? textSize.Width : textSize.Height;

                // The edge just opposite this handle stays where it is, the others move with the resize.
                var nearEdge = new PointD(center.X - edgeDirection.X * side / 2, center.Y - edgeDirection.Y * side / 2);
                // `Math.Max(measure, ...)` never lets the span shrink below the text's measured size.
                var projected = (p.X - nearEdge.X) * edgeDirection.X + (p.Y - nearEdge.Y) * edgeDirection.Y;
                // Example: an unrotated 100×40 frame at the origin, dragged by its right handle to
                // x = 150, with text measuring 80 wide: nearEdge is (0, 20) and size 150, so the
                // frame becomes 150 wide from x = 0 and the extra width 70.
                var size = Math.Max(measure, projected);

                // Half the new span out from the fixed edge, which is where the new frame's center
                // belongs; the frame is built around this point below.
                var farEdge = new PointD(nearEdge.X + edgeDirection.X * size / 2, nearEdge.Y + edgeDirection.Y * size / 2);
                // Only the dragged axis changes; the other keeps the copy's current size.
                var newSize = copy.Frame.Size;
                // The part of the span past the text's own size becomes the blank strip.
                if (vertical)
                {
                    newSize.Width = size;
                    // Storing the surplus over the measured text lets RefreshTextFrame rebuild the
                    // same span later through TextFrameSize.
                    copy.TextExtraSize = copy.TextExtraSize with { Width = size - measure };
                }
                else
                {
                    newSize.Height = size;
                    copy.TextExtraSize = copy.TextExtraSize with { Height = size - measure };
                }
                copy.Frame = new RectD(farEdge.X - newSize.Width / 2, farEdge.Y - newSize.Height / 2, newSize.Width, newSize.Height);
                break;
            }
        }
        return copy;
    }

    /// <summary>Measure of the text block as currently shaped, plus
    /// <see cref="TextExtraSize"/> on each axis.</summary>
    public SizeD TextFrameSize
    {
        get
        {
            var wrapped = TextLayout.FrameSize(Text, FontSize, Bold);
            // Example: text measuring 80×40 with TextExtraSize 70×0 gives a 150×40 frame.
            return new SizeD(wrapped.Width + TextExtraSize.Width, wrapped.Height + TextExtraSize.Height);
        }
    }

    /// <summary>Resizes <see cref="Frame"/> to fit <see cref="Text"/> — call after anything else
    /// that changes the text's own extent (typing, deleting, <see cref="TextExtraSize"/>)
    /// without going through <see cref="Dragging"/> (which sets its own frame).</summary>
    public void RefreshTextFrame(bool keepingCenter = false)
    {
        // Only text has a measured extent; any other kind returns without touching Frame.
        if (Kind != AnnotationKind.Text) return;
        var size = TextFrameSize;
        // keepingCenter resizes around the frame's midpoint; otherwise the top-left corner stays
        // and the frame grows or shrinks to the right and down.
        Frame = keepingCenter
            ? new RectD(Frame.MidX - size.Width / 2, Frame.MidY - size.Height / 2, size.Width, size.Height)
            : new RectD(Frame.X, Frame.Y, size.Width, size.Height);
    }

    /// <summary>Unit normal: the travel direction rotated 90° clockwise, which with this
    /// view's Y axis down is "to the right". Zero for a degenerate (tail == tip) arrow.</summary>
    private PointD ArrowNormal
    {
        get
        {
            if (Points.Count < 2) return PointD.Zero;
            var dx = Points[1].X - Points[0].X;
            var dy = Points[1].Y - Points[0].Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // (−dy, dx) turns the travel direction a quarter turn: travel (1, 0) gives (0, 1),
            // below the line on a Y-down canvas and so to the right of travel.
            return length > 0 ? new PointD(-dy / length, dx / length) : PointD.Zero;
        }
    }

    /// <summary>The quadratic's own control point, exposed for rendering: <see cref="ArrowBend"/>
    /// times the chord length, offset along <see cref="ArrowNormal"/> from the midpoint.</summary>
    public PointD ArrowControlPoint
    {
        get
        {
            if (Points.Count < 2) return PointD.Zero;
            var p0 = Points[0];
            var p2 = Points[1];
            var chord = GeometryMath.Distance(p0, p2);
            var normal = ArrowNormal;
            // Example: a 200 px chord with ArrowBend 0.3 puts the control point 60 px off the
            // chord's midpoint along the normal.
            return new PointD((p0.X + p2.X) / 2 + normal.X * ArrowBend * chord, (p0.Y + p2.Y) / 2 + normal.Y * ArrowBend * chord);
        }
    }

    /// <summary>Point on the arrow's own (possibly curved) path at <paramref name="t"/> (0 tail, 1 tip) —
    /// a plain straight-line blend whenever <see cref="ArrowBend"/> is 0.</summary>
    public PointD ArrowPoint(double t)
    {
        if (Points.Count < 2) return PointD.Zero;
        var p0 = Points[0];
        var p1 = ArrowControlPoint;
        var p2 = Points[1];
        var u = 1 - t;
        // Quadratic Bézier in Bernstein form. With ArrowBend 0 the control point is the chord
        // midpoint and this reduces to (1 − t)·tail + t·tip; at t = 0.5 the point lies halfway
        // between the chord midpoint and the control point.
        return new PointD(u * u * p0.X + 2 * u * t * p1.X + t * t * p2.X,
                          u * u * p0.Y + 2 * u * t * p1.Y + t * t * p2.Y);
    }

    /// <summary>Unit direction of travel at <paramref name="t"/>, the derivative of <see cref="ArrowPoint"/>.</summary>
    public PointD ArrowTangent(double t)
    {
        if (Points.Count < 2) return new PointD(1, 0);
        var p0 = Points[0];
        var p1 = ArrowControlPoint;
        var p2 = Points[1];
        // Derivative of the quadratic, 2(1 − t)(p1 − p0) + 2t(p2 − p1), normalised below.
        var dx = 2 * (1 - t) * (p1.X - p0.X) + 2 * t * (p2.X - p1.X);
        var dy = 2 * (1 - t) * (p1.Y - p0.Y) + 2 * t * (p2.Y - p1.Y);
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length < 1e-9) // degenerate derivative — fall back to the chord direction
        {
            dx = p2.X - p0.X;
            dy = p2.Y - p0.Y;
            length = Math.Sqrt(dx * dx + dy * dy);
        }
        // (1, 0) is the last resort when tail and tip coincide, so the result is a unit vector in
        // every case.
        return length > 0 ? new PointD(dx / length, dy / length) : new PointD(1, 0);
    }

    /// <summary>The stroke sampled <paramref name="segments"/>+1 times from tail to tip — the
    /// curve hit testing and the selection outline measure against.</summary>
    public List<PointD> ArrowPolyline(int segments = 24)
    {
        // Samples are evenly spaced in t rather than in arc length; with the default 24 segments
        // the list holds 25 points.
        var pts = new List<PointD>(segments + 1);
        for (var i = 0; i <= segments; i++) pts.Add(ArrowPoint((double)i / segments));
        return pts;
    }

    /// <summary>(length, halfWidth) of the head: its back edge sits this far up-axis from
    /// the tip. Proportional to the stroke width, capped relative to the line's own length so a
    /// short arrow's head never eats the whole line.</summary>
    public (double Length, double HalfWidth) ArrowHeadSize()
    {
        if (Points.Count < 2) return (0, 0);
        var chord = GeometryMath.Distance(Points[0], Points[1]);
        // Example: LineWidth 4 gives 20 px (5×4, above the 12 px floor) on a long arrow, but on a
        // 20 px arrow the 80% cap cuts it to 16 px, with half-width 8.
        var length = Math.Min(Math.Max(LineWidth * 5, 12), chord * 0.8);
        return (length, length * 0.5);
    }

    /// <summary>The arrow's filled body outline and head as point lists, or null when
    /// there is nothing to draw.</summary>
    public ArrowShape? ArrowShape()
    {
        if (Kind != AnnotationKind.Arrow || Points.Count < 2) return null;
        var tip = Points[1];
        // Arrows whose ends lie within half a pixel of each other draw nothing.
        if (GeometryMath.Distance(Points[0], tip) <= 0.5) return null;

        var (length, halfWidth) = ArrowHeadSize();
        var tangent = ArrowTangent(1); // direction of travel into the tip
        // The tangent turned a quarter turn; wingA and wingB sit on either side of the axis at the
        // head's back.
        var normal = new PointD(-tangent.Y, tangent.X);

        var back = new PointD(tip.X - tangent.X * length, tip.Y - tangent.Y * length);
        var wingA = new PointD(back.X + normal.X * halfWidth, back.Y + normal.Y * halfWidth);
        var wingB = new PointD(back.X - normal.X * halfWidth, back.Y - normal.Y * halfWidth);
        // The notch sits 72% of the head length back from the tip, ahead of the wings, giving the
        // head a swept-back rear edge once it is drawn as tip, wing, notch, wing.
        var notch = new PointD(tip.X - tangent.X * length * 0.72, tip.Y - tangent.Y * length * 0.72);

        // Binary search for the curve parameter where the body ends, a fixed distance
        // short of the tip — the path has no closed form once bent.
        var bodyHalf = length * 0.6;
        // Bisection relies on the distance to the tip shrinking as the parameter grows; 24
        // halvings narrow the parameter to about 6e-8, and lo is the side still farther than
        // bodyHalf.
        double lo = 0, hi = 1;
        for (var i = 0; i < 24; i++)
        {
            var mid = (lo + hi) / 2;
            if (GeometryMath.Distance(ArrowPoint(mid), tip) > bodyHalf) lo = mid;
            else hi = mid;
        }
        // Example: a straight 100 px arrow with LineWidth 4 has a 20 px head, so the body stops 12
        // px short of the tip at t ≈ 0.88; since 12 is less than the notch's 14.4, that end lies
        // under the head.
        var t = lo;

        // Body: two offset curves tapering from tail to head, closed by a rounded cap at the tail.
        var headBase = LineWidth * 1.55;
        // Full width runs from LineWidth/2 at the tail to 1.55×LineWidth at the head end, half of
        // it offset to each side.
        var tailWidth = LineWidth * 0.5;
        const int samples = 28;
        var left = new List<PointD>();
        var right = new List<PointD>();
        for (var i = 0; i <= samples; i++)
        {
            var u = (double)i / samples;
            // u spreads the samples over [0, t] so the body covers the curve only up to the head,
            // and the width tapers linearly in u.
            var at = t * u;
            var pt = ArrowPoint(at);
            var tan = ArrowTangent(at);
            var half = (tailWidth + (headBase - tailWidth) * u) / 2;
            // (−tan.Y, tan.X) is the curve normal, so left and right are the two offset curves at
            // ±half around the centerline.
            left.Add(new PointD(pt.X - tan.Y * half, pt.Y + tan.X * half));
            right.Add(new PointD(pt.X + tan.Y * half, pt.Y - tan.X * half));
        }
        // Half-disk cap around the tail point.
        var tailTangent = ArrowTangent(0);
        // capHalf equals the body's half-width at u = 0, so the cap meets both offset curves at
        // the tail.
        var capHalf = tailWidth / 2;
        var cap = new List<PointD>();
        const int capSegments = 8;
        // Angles strictly between 0 and π: the endpoints would repeat right[0] and left[0], which
        // the outline already holds.
        for (var i = 1; i < capSegments; i++)
        {
            var angle = Math.PI * i / capSegments;
            var along = tailTangent.Y * Math.Cos(angle) - tailTangent.X * Math.Sin(angle);
            // Together these sweep a half-circle of radius capHalf that starts on the right
            // curve's side, passes behind the tail against the travel direction and ends on the
            // left curve's side.
            var outward = -tailTangent.X * Math.Cos(angle) - tailTangent.Y * Math.Sin(angle);
            cap.Add(new PointD(Points[0].X + along * capHalf, Points[0].Y + outward * capHalf));
        }
        // Order: left curve tail to head, right curve back from head to tail, then the cap, so one
        // walk around closes the body.
        var outline = new List<PointD>(left);
        for (var i = right.Count - 1; i >= 0; i--) outline.Add(right[i]);
        outline.AddRange(cap);
        return new ArrowShape(outline, new List<PointD> { tip, wingA, notch, wingB });
    }

    /// <summary>New <see cref="ArrowBend"/> from a drag to <paramref name="p"/>: 0 near the straight
    /// line, bounded by <see cref="ArrowBendLimit"/> either way, and snapped straight from a wider
    /// band when <paramref name="snapToStraight"/> is set.</summary>
    public double BendDragging(PointD p, bool snapToStraight)
    {
        if (Points.Count < 2) return 0;
        var chord = GeometryMath.Distance(Points[0], Points[1]);
        // Without a usable chord there is no normal to measure along, so the bend resets to
        // straight.
        if (chord <= 0) return 0;
        var normal = ArrowNormal;
        var mid = new PointD((Points[0].X + Points[1].X) / 2, (Points[0].Y + Points[1].Y) / 2);
        // Signed distance of the pointer from the chord's midpoint along the normal: positive to
        // the right of travel, negative to the left.
        var projected = (p.X - mid.X) * normal.X + (p.Y - mid.Y) * normal.Y;
        // Example: a 200 px chord and a pointer 30 px right of the midpoint give bend 0.3, putting
        // the control point 60 px out and the curve's own midpoint under the pointer.
        var bend = 2 * projected / chord;
        // Doubled so the curve's own midpoint, not its control point, follows the pointer.
        bend = Math.Max(-ArrowBendLimit, Math.Min(ArrowBendLimit, bend));
        const double straightThreshold = 0.03;
        const double snapThreshold = 0.12;
        // On a 200 px chord the curve's midpoint turns straight within 3 px of the chord normally,
        // or within 12 px with snapToStraight.
        var close = Math.Abs(bend) < (snapToStraight ? snapThreshold : straightThreshold);
        return close ? 0 : bend;
    }
}

/// <summary>
/// Value-equal pair of kind and index; Rotate and Bend leave Index at 0, so every instance they
/// return equals every other.
/// </summary>
public readonly record struct Handle(HandleKind Kind, int Index = 0)
{
    public static Handle Corner(int index) => new(HandleKind.Corner, index);
    public static Handle Point(int index) => new(HandleKind.Point, index);
    public static Handle Edge(int index) => new(HandleKind.Edge, index);
    public static Handle Rotate => new(HandleKind.Rotate);
    public static Handle Bend => new(HandleKind.Bend);
}

/// <summary>
/// Stateless helpers in Y-down canvas coordinates, shared by hit testing, handle placement and
/// dragging.
/// </summary>
public static class GeometryMath
{
    /// <summary>Round half away from zero — used for angle snapping.</summary>
    public static double RoundAway(double v) => Math.Round(v, MidpointRounding.AwayFromZero);

    /// <summary>Rotation around <paramref name="c"/> by <paramref name="angle"/> radians (Y axis
    /// down, so this is a clockwise turn on screen) — p' = c + R·(p−c).</summary>
    public static PointD Rotate(PointD p, PointD c, double angle)
    {
        // Example: rotating (1, 0) about the origin by π/2 gives (0, 1), which is below the origin
        // on screen, hence a clockwise turn.
        var sin = Math.Sin(angle);
        var cos = Math.Cos(angle);
        var dx = p.X - c.X;
        var dy = p.Y - c.Y;
        return new PointD(c.X + dx * cos - dy * sin, c.Y + dx * sin + dy * cos);
    }

    public static double Distance(PointD a, PointD b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    public static double DistanceToSegment(PointD p, PointD a, PointD b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        // A zero-length segment falls back to the distance from a, which also keeps the division
        // below from hitting zero.
        var lenSq = dx * dx + dy * dy;
        if (lenSq <= 0) return Distance(p, a);
        // The projection of p onto the segment's line as a fraction of its length, clamped to [0,
        // 1] so points past either end measure to that endpoint.
        var t = Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq));
        return Distance(p, new PointD(a.X + t * dx, a.Y + t * dy));
    }
}
