/*
 * Selects between capturing a chosen area and capturing a picked window.
 */
namespace BrideZo.App.Capture;

public enum CaptureMode { Area, Window }
