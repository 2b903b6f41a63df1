namespace BrideZo.App.Design;

/// <summary>Keyboard-cap text color mode.</summary>
public enum KeyCapStyle { Plain, OnBrand }
