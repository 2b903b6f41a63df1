/*
 * Colour value type holding double components from 0 to 1, which converts to and from SkiaSharp
 * 8-bit colours and builds colours from 0xRRGGBB integers.
 */
using System.Text.Json.Serialization;
using SkiaSharp;

namespace BrideZo.Core;

/// <summary>RGBA color with components on a 0..1 scale.</summary>
public readonly record struct RGBAColor(double R, double G, double B, double A = 1.0)
{
    public static readonly RGBAColor White = new(1, 1, 1, 1);
    public static readonly RGBAColor Black = new(0, 0, 0, 1);
    public static readonly RGBAColor Red = new(1, 0.231, 0.188, 1);
    public static readonly RGBAColor Yellow = new(1, 0.8, 0, 1);

    public RGBAColor WithAlpha(double alpha) => this with { A = alpha };

    public SKColor ToSKColor() => new(ToByte(R), ToByte(G), ToByte(B), ToByte(A));

    public static RGBAColor FromSKColor(SKColor c) =>
        new(c.Red / 255.0, c.Green / 255.0, c.Blue / 255.0, c.Alpha / 255.0);

    /// <summary>
    /// Only the low 24 bits are read as RGB; any higher byte is ignored and alpha comes from the
    /// separate argument.
    /// </summary>
    public static RGBAColor FromHex(uint hex, double alpha = 1) =>
        new(((hex >> 16) & 0xFF) / 255.0, ((hex >> 8) & 0xFF) / 255.0, (hex & 0xFF) / 255.0, alpha);

    /// <summary>
    /// Rounds and then clamps, so 0.5 gives 127.5, which rounds to 128, values above 1 give 255 and
    /// negative values give 0.
    /// </summary>
    private static byte ToByte(double v) => (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);
}
