namespace DalraTor;

/// <summary>
/// Axis-aligned rectangle.
/// </summary>
public readonly record struct VisibleWidgetGeometry(double X, double Y, double Width, double Height);
