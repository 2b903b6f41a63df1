/*
 * Selects between capturing a chosen area and capturing a picked window.
 */
namespace BrideZo.App.Capture;

public enum CaptureMode { Area, Window }

/// <summary>One display: its HMONITOR, bounds in physical pixels, pixels per DIP, and device name.</summary>
public sealed record MonitorInfo(nint Handle, BrideZo.Core.RectD PixelBounds, double Scale, bool IsPrimary, string DeviceName);
