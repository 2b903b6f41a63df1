/*
 * Holds the on/off flag, width and colour of the padding drawn around an exported capture. The
 * colour defaults to white through both the backing field and the constructor.
 */
using System;
using System.Text.Json.Serialization;

namespace BrideZo.Core;

/// <summary>Editor-only decorative canvas settings. The captured image remains unchanged; exports
/// draw the background and offset the original image by <see cref="EffectiveAmount"/>.</summary>
public sealed record CanvasPadding
{
    private readonly RGBAColor color = RGBAColor.White;

    public bool Enabled { get; init; }
    public double Amount { get; init; }
    public RGBAColor Color { get => color; init => color = value; }

    public CanvasPadding()
    {
    }

    public CanvasPadding(bool enabled = false, double amount = 0, RGBAColor? color = null)
    {
        Enabled = enabled;
        Amount = amount;
        Color = color ?? RGBAColor.White;
    }

    /// <summary>
    /// Disabled padding counts as zero, and a negative amount is clamped to zero before it is
    /// rounded through GeometryMath.RoundAway.
    /// </summary>
    public double EffectiveAmount => Enabled ? GeometryMath.RoundAway(Math.Max(0, Amount)) : 0;
}
