/*
 * Point, size and rectangle in double precision with CoreGraphics semantics: a rectangle's Min and
 * Max read through a negative size, Intersection of disjoint rectangles is the null rectangle, and
 * Integral rounds outward.
 */
using SkiaSharp;

namespace BrideZo.Core;

public readonly record struct PointD(double X, double Y) {
    public static readonly PointD Zero = new(0, 0);
    public SKPoint ToSK() => new((float)X, (float)Y);
}

/// <summary>Width and Height are settable: Annotation resizes a copy of a frame's size.</summary>
public record struct SizeD(double Width, double Height) {
    public static readonly SizeD Zero = new(0, 0);
}

public readonly record struct RectD(double X, double Y, double Width, double Height) {
    public static readonly RectD Zero = new(0, 0, 0, 0);
    /// <summary>The rectangle that stands for "no area", as Intersection of disjoint rectangles gives.</summary>
    public static readonly RectD Null = new(double.PositiveInfinity, double.PositiveInfinity, 0, 0);

    public RectD(PointD origin, SizeD size) : this(origin.X, origin.Y, size.Width, size.Height) { }

    public static RectD FromLTRB(double left, double top, double right, double bottom) =>
        new(left, top, right - left, bottom - top);

    public double MinX => Math.Min(X, X + Width);
    public double MinY => Math.Min(Y, Y + Height);
    public double MaxX => Math.Max(X, X + Width);
    public double MaxY => Math.Max(Y, Y + Height);
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
    public PointD Center => new(MidX, MidY);
    public SizeD Size => new(Width, Height);
    public bool IsNull => double.IsPositiveInfinity(X) || double.IsPositiveInfinity(Y);
    public bool IsEmpty => IsNull || Width == 0 || Height == 0;

    /// <summary>The common part, or <see cref="Null"/> when the two don't meet; touching edges give a zero size.</summary>
    public RectD Intersection(RectD other) {
        if (IsNull || other.IsNull) return Null;
        double left = Math.Max(MinX, other.MinX), top = Math.Max(MinY, other.MinY);
        double right = Math.Min(MaxX, other.MaxX), bottom = Math.Min(MaxY, other.MaxY);
        return right < left || bottom < top ? Null : FromLTRB(left, top, right, bottom);
    }

    public RectD Union(RectD other) {
        if (IsNull) return other;
        if (other.IsNull) return this;
        return FromLTRB(Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY),
            Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));
    }

    /// <summary>The smallest whole-number rectangle that holds this one; null stays null.</summary>
    public RectD Integral => IsNull ? Null
        : FromLTRB(Math.Floor(MinX), Math.Floor(MinY), Math.Ceiling(MaxX), Math.Ceiling(MaxY));

    /// <summary>Shrinks each side by dx and dy (negative grows); a rectangle turned inside out is null.</summary>
    public RectD InsetBy(double dx, double dy) {
        if (IsNull) return Null;
        var width = MaxX - MinX - 2 * dx;
        var height = MaxY - MinY - 2 * dy;
        return width < 0 || height < 0 ? Null : new RectD(MinX + dx, MinY + dy, width, height);
    }

    public RectD OffsetBy(double dx, double dy) => IsNull ? Null : new RectD(X + dx, Y + dy, Width, Height);

    /// <summary>Min edges inside, max edges outside.</summary>
    public bool Contains(PointD point) =>
        !IsNull && point.X >= MinX && point.X < MaxX && point.Y >= MinY && point.Y < MaxY;

    public SKRect ToSK() => new((float)MinX, (float)MinY, (float)MaxX, (float)MaxY);

    // The generated ToString would print Integral, which is a RectD again, without end.
    public override string ToString() => IsNull ? "RectD.Null" : $"({X}, {Y}, {Width}, {Height})";
}
