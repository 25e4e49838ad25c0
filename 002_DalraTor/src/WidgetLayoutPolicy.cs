/*
 * Fits a widget rectangle inside the viewport: non-finite inputs get safe values, the size shrinks
 * to the viewport and the position is clamped.
 */
namespace DalraTor;

public static class WidgetLayoutPolicy
{
    public static VisibleWidgetGeometry Fit(
        double x,
        double y,
        double width,
        double height,
        double viewportWidth,
        double viewportHeight,
        double minimumWidth = 1,
        double minimumHeight = 1)
    {
        var safeViewportWidth = double.IsFinite(viewportWidth) ? Math.Max(1, viewportWidth) : 1;
        var safeViewportHeight = double.IsFinite(viewportHeight) ? Math.Max(1, viewportHeight) : 1;
        var safeWidth = double.IsFinite(width) ? Math.Max(minimumWidth, width) : minimumWidth;
        var safeHeight = double.IsFinite(height) ? Math.Max(minimumHeight, height) : minimumHeight;
        // Even a minimum size larger than the viewport is capped here.
        var visibleWidth = Math.Min(safeWidth, safeViewportWidth);
        var visibleHeight = Math.Min(safeHeight, safeViewportHeight);
        // With a viewport width of 800, a width of 300 at x 650 gives left 500, so the widget ends
        // at the right edge.
        var left = Math.Clamp(double.IsFinite(x) ? x : 0, 0, Math.Max(0, safeViewportWidth - visibleWidth));
        var top = Math.Clamp(double.IsFinite(y) ? y : 0, 0, Math.Max(0, safeViewportHeight - visibleHeight));
        return new(left, top, visibleWidth, visibleHeight);
    }
}
