/*
 * Turns a window's rendered content into a nested DrawingGroup by walking its visual tree on the
 * window's dispatcher. Visit copies each visual's opacity, transform, offset and clip into its own
 * group. It skips hidden, excluded, transparent or off-screen subtrees and two named editing
 * elements, and it throws on opacity masks and effects. CopyForExport freezes each visual's
 * drawing, rebuilding any group that holds images so that bitmaps are replaced by frozen copies of
 * their pixels.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BridaLor.Vision.Browser;

/// <summary>
/// Captures a window's visual tree as a frozen drawing that can be used
/// outside the window's dispatcher thread.
/// </summary>
internal static class VisionSharedDrawing
{
    /// <summary>
    /// Attached flag; Visit skips any element that has it set, together with its whole subtree.
    /// </summary>
    public static readonly DependencyProperty ExcludeProperty =
        DependencyProperty.RegisterAttached("Exclude", typeof(bool), typeof(VisionSharedDrawing),
            new PropertyMetadata(false));

    /// <summary>
    /// Keyed weakly on frozen source bitmaps, so each one is copied once and its copy lives only as
    /// long as the source.
    /// </summary>
    private static readonly ConditionalWeakTable<BitmapSource, BitmapSource> DetachedImages = new();

    private static BitmapSource DetachImage(BitmapSource source)
    {
        static BitmapSource Copy(BitmapSource bitmap)
        {
            // Row size in bytes, rounded up; 101 pixels at 24 bpp gives (2424 + 7) / 8 = 303, and
            // overflow throws instead of sizing a short buffer.
            int stride = checked(bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 7) / 8;
            var pixels = new byte[checked(stride * bitmap.PixelHeight)];
            bitmap.CopyPixels(pixels, stride, 0);
            var copy = BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight,
                bitmap.DpiX, bitmap.DpiY, bitmap.Format, bitmap.Palette, pixels, stride);
            copy.Freeze();
            return copy;
        }
        // Unfrozen bitmaps can still change, so they are copied on every call instead of being
        // cached.
        return !source.IsFrozen ? Copy(source) : DetachedImages.GetValue(source, Copy);
    }

    private static Drawing CopyForExport(Drawing drawing)
    {
        // Drawings without images are frozen in one step; only trees that contain images are
        // rebuilt by hand.
        if (!ContainsImage(drawing))
            return (Drawing)drawing.GetCurrentValueAsFrozen();

        // Groups are rebuilt property by property so their image children can be swapped for
        // detached copies.
        var copy = drawing switch
        {
            DrawingGroup group => ((Func<Drawing>)(() =>
            {
                var copiedGroup = new DrawingGroup { Opacity = group.Opacity };
                copiedGroup.Transform = (Transform?)group.Transform?.GetCurrentValueAsFrozen();
                copiedGroup.ClipGeometry = (Geometry?)group.ClipGeometry?.GetCurrentValueAsFrozen();
                copiedGroup.OpacityMask = (Brush?)group.OpacityMask?.GetCurrentValueAsFrozen();
                RenderOptions.SetEdgeMode(copiedGroup, RenderOptions.GetEdgeMode(group));
                RenderOptions.SetBitmapScalingMode(copiedGroup,
                    RenderOptions.GetBitmapScalingMode(group));
                RenderOptions.SetClearTypeHint(copiedGroup, RenderOptions.GetClearTypeHint(group));
                if (group.GuidelineSet is { } guidelines)
                    copiedGroup.GuidelineSet = (GuidelineSet)guidelines.GetCurrentValueAsFrozen();
                foreach (var child in group.Children)
                    copiedGroup.Children.Add(CopyForExport(child));
                return copiedGroup;
            }))(),
            ImageDrawing
            {
                // Bitmaps get detached pixel copies, while drawing images recurse into their inner
                // drawing.
                ImageSource: BitmapSource bitmap,
                Rect: var rectangle,
            } => new ImageDrawing(DetachImage(bitmap), rectangle),
            ImageDrawing { ImageSource: DrawingImage { Drawing: var source }, Rect: var rectangle }
                => new ImageDrawing(new DrawingImage(CopyForExport(source)), rectangle),
            _ => (Drawing)drawing.GetCurrentValueAsFrozen(),
        };
        copy.Freeze();
        return copy;
    }

    private static bool ContainsImage(Drawing drawing) =>
        drawing is ImageDrawing ||
        (drawing is DrawingGroup group && group.Children.Any(ContainsImage));

    internal static void Exclude(DependencyObject element) =>
        element.SetValue(ExcludeProperty, true);

    internal static DrawingGroup Capture(Window window)
    {
        // Throws unless called on the window's dispatcher thread.
        window.Dispatcher.VerifyAccess();
        var result = new DrawingGroup { Opacity = window.Opacity };
        if (window.Clip is { } clip)
            result.ClipGeometry = clip.CloneCurrentValue();
        if (window.Content is Visual visual)
            Visit(visual, result,
                new Rect(0, 0, window.ActualWidth, window.ActualHeight));
        result.Freeze();
        return result;
    }

    private static void Visit(Visual visual, DrawingGroup parent, Rect visibleBounds)
    {
        if ((bool)visual.GetValue(ExcludeProperty))
            return;
        if (visual is UIElement { Visibility: not Visibility.Visible })
            return;
        if (visual is FrameworkElement { Name: "EditBadge" or "ResizeHandle" })
            return;
        double visualOpacity = VisualTreeHelper.GetOpacity(visual);
        if (visualOpacity <= 0)
            return;
        var group = new DrawingGroup { Opacity = visualOpacity };
        // The transform followed by the offset gives this visual's child-to-parent matrix.
        var localTransform = VisualTreeHelper.GetTransform(visual)?.Value ?? Matrix.Identity;
        var offset = VisualTreeHelper.GetOffset(visual);
        localTransform.Translate(offset.X, offset.Y);
        // A singular matrix, such as a zero scale, can't map bounds back, so the visual is
        // dropped.
        if (!localTransform.HasInverse)
            return;
        var inverseLocal = localTransform;
        inverseLocal.Invert();
        // Maps the parent's visible rectangle into this visual's space; with offset (100, 50), (0,
        // 0, 800, 600) becomes (-100, -50, 800, 600).
        visibleBounds = new MatrixTransform(inverseLocal).TransformBounds(visibleBounds);
        var descendantBounds = VisualTreeHelper.GetDescendantBounds(visual);
        // Subtrees lying wholly outside the visible area add nothing.
        if (descendantBounds.IsEmpty || !descendantBounds.IntersectsWith(visibleBounds))
            return;
        if (!localTransform.IsIdentity)
            group.Transform = new MatrixTransform(localTransform);
        if (VisualTreeHelper.GetClip(visual) is { } earlierClip)
        {
            group.ClipGeometry = (Geometry)earlierClip.GetCurrentValueAsFrozen();
            // Descendants are tested against the clip's bounding box from here on.
            visibleBounds.Intersect(earlierClip.Bounds);
            if (visibleBounds.IsEmpty)
                return;
        }
        if (VisualTreeHelper.GetOpacityMask(visual) != null)
            throw new NotSupportedException("Vision shared drawing: opacity mask");
        if (VisualTreeHelper.GetEffect(visual) != null)
            throw new NotSupportedException("Vision shared drawing: bitmap effect");
        if (VisualTreeHelper.GetDrawing(visual) is { } drawing)
            group.Children.Add(CopyForExport(drawing));
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(visual); index++)
            if (VisualTreeHelper.GetChild(visual, index) is Visual child)
                Visit(child, group, visibleBounds);
        // Empty groups are left out, so skipped subtrees add no nodes.
        if (group.Children.Count > 0)
            parent.Children.Add(group);
    }
}
