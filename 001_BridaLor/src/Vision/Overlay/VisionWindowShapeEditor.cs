/*
 * Adds an edit overlay to a widget window: an outline, a move button, diamond-shaped resize, skew
 * and corner-radius handles, and a reset-skew button, all placed in the overlay host panel. Resize
 * drags change the window size directly. Skew and radius drags change the widget settings object
 * given to Apply and then call UpdateShape. UpdateShape rounds the card, slants it with a matrix,
 * clips the window to the slanted outline, and gives text, images and tagged groups an inverse
 * transform so they stay upright. Skew and radius are written to saved settings when a drag ends
 * or skew is reset. Apply must run before skew or radius edits do anything, and Dispose detaches
 * the handlers and clears the window clip.
 */
using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Vision.Browser;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;

namespace BridaLor.Vision.Overlay;

internal sealed class VisionWindowShapeEditor : IDisposable
{
    private readonly Window _window;
    private readonly Border _card;
    private readonly Panel _overlayHost;
    private readonly VisionWidgetKind _kind;
    private readonly Border _editOutline;
    private readonly Button _moveButton;
    private readonly Thumb _resizeHandle;
    private readonly Thumb _skewHandle;
    private readonly Thumb _radiusHandle;
    private readonly Button _resetSkewButton;
    /// <summary>
    /// Settings object passed to Apply; null until then, and the skew, radius and reset handlers,
    /// UpdateShape and SaveShapeSettings all return early while it is null.
    /// </summary>
    private VisionWidgetSettings? _widget;
    private bool _isDisposed;
    /// <summary>
    /// Unsnapped skew during a drag. The start values are taken at drag start, so each delta is
    /// measured from the absolute mouse position rather than by adding up thumb deltas.
    /// </summary>
    private double _skewDragDegrees;
    private double _skewDragStartDegrees;
    private double _skewDragStartMouseX;
    private double _radiusDragStartRadius;
    private double _radiusDragStartMouseX;
    /// <summary>
    /// Set by UpdateShape and read on every layout pass, so newly laid-out content picks up the
    /// current inverse transform without another UpdateShape call.
    /// </summary>
    private bool _contentCompensationEnabled;
    private Matrix _contentCompensationMatrix = Matrix.Identity;
    /// <summary>
    /// Last clamped corner radius, reused by the layout-pass content clip and by
    /// CalculateCornerInset.
    /// </summary>
    private double _shapeRadius;
    /// <summary>
    /// Width cache per TextBlock, held weakly so cached entries don't keep text blocks alive; an
    /// entry is reused only when every input to the measurement still matches.
    /// </summary>
    private readonly ConditionalWeakTable<TextBlock, TextMeasurement> _textMeasurements = new();

    /// <summary>
    /// ResizeStarted reports the starting size (each at least 1), ResizeChanged the clamped new
    /// size. ShapeChanged fires on skew drags and reset, but not on radius drags.
    /// </summary>
    public event Action<double, double>? ResizeStarted;
    public event Action<double, double>? ResizeChanged;
    public event Action? ResizeCompleted;
    public event Action? ShapeChanged;

    public VisionWindowShapeEditor(
        Window window,
        Border card,
        Panel overlayHost,
        VisionWidgetKind kind
    )
    {
        _window = window;
        _card = card;
        _overlayHost = overlayHost;
        _kind = kind;
        // Hit testing is off so clicks fall through to the widget content. A z-index of 8999 keeps
        // the outline under the handles and buttons (9001 to 9003).
        _editOutline = new Border
        {
            BorderBrush = CreateEditBrush(),
            BorderThickness = new Thickness(2),
            Background = new SolidColorBrush(Color.FromArgb(22, 0, 0, 0)),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        Panel.SetZIndex(_editOutline, 8999);
        // Each overlay element spans the whole host grid, so its alignment and margin position it
        // against the full card area.
        SpanWholeGrid(_editOutline);
        _overlayHost.Children.Add(_editOutline);
        _moveButton = new Button
        {
            Content = "✥",
            Width = 27,
            Height = 23,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 9, 0, 0),
            Background = CreateEditBrush(),
            Foreground = Brushes.White,
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1),
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(0),
            Cursor = Cursors.SizeAll,
            ToolTip = "Widget verschieben",
            Visibility = Visibility.Collapsed,
            Opacity = 1
        };
        Panel.SetZIndex(_moveButton, 9003);
        SpanWholeGrid(_moveButton);
        _overlayHost.Children.Add(_moveButton);
        // CreateHandle also adds the handle to the overlay host, so no separate Children.Add is
        // needed here.
        _resizeHandle = CreateHandle(
            HorizontalAlignment.Right,
            VerticalAlignment.Bottom,
            new Thickness(0, 0, 12, 12),
            Cursors.SizeNWSE,
            LocalizationService.CurrentLanguage == "en"
                ? "Resize widget"
                : "Widgetgröße ändern"
        );
        _skewHandle = CreateHandle(
            HorizontalAlignment.Right,
            VerticalAlignment.Top,
            new Thickness(0, 12, 12, 0),
            Cursors.SizeWE,
            LocalizationService.CurrentLanguage == "en"
                ? "Skew window"
                : "Fenster schräg ziehen"
        );
        _radiusHandle = CreateHandle(
            HorizontalAlignment.Left,
            VerticalAlignment.Bottom,
            new Thickness(12, 0, 0, 12),
            Cursors.SizeWE,
            "Eckenrundung ziehen"
        );
        _resetSkewButton = new Button
        {
            Content = "↺",
            Width = 23,
            Height = 19,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 36, 0),
            Foreground = Brushes.White,
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1),
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = LocalizationService.CurrentLanguage == "en"
                ? "Reset skew to default"
                : "Schrägstellung auf Standard zurücksetzen",
            Visibility = Visibility.Collapsed,
            Opacity = 0.94
        };
        Panel.SetZIndex(_resetSkewButton, 9001);
        SpanWholeGrid(_resetSkewButton);
        _overlayHost.Children.Add(_resetSkewButton);

        _skewHandle.DragDelta += SkewHandle_DragDelta;
        _skewHandle.DragStarted += SkewHandle_DragStarted;
        _radiusHandle.DragDelta += RadiusHandle_DragDelta;
        _radiusHandle.DragStarted += RadiusHandle_DragStarted;
        _skewHandle.DragCompleted += Handle_DragCompleted;
        _radiusHandle.DragCompleted += Handle_DragCompleted;
        _resizeHandle.DragStarted += ResizeHandle_DragStarted;
        _resizeHandle.DragDelta += ResizeHandle_DragDelta;
        _resizeHandle.DragCompleted += ResizeHandle_DragCompleted;
        _moveButton.PreviewMouseLeftButtonDown += MoveButton_PreviewMouseLeftButtonDown;
        _resetSkewButton.Click += ResetSkewButton_Click;
        _window.SizeChanged += Window_SizeChanged;

        // Every editing element is passed to VisionSharedDrawing.Exclude.
        foreach (var element in new FrameworkElement[]
        {
            _editOutline,
            _moveButton,
            _resizeHandle,
            _skewHandle,
            _radiusHandle,
            _resetSkewButton
        })
        {
            VisionSharedDrawing.Exclude(element);
        }
        // Child sizes and positions settle only after layout, so each pass reapplies the rounded
        // content clip and, while skewed, the content compensation.
        _overlayHost.LayoutUpdated += OverlayHost_LayoutUpdated;
    }

    /// <summary>
    /// Keeps a reference to the settings object and edits it in place; later drags write into this
    /// same object before it is saved. Handle brushes are reset to the red edit brush, then the
    /// shape is rebuilt from the settings.
    /// </summary>
    public void Apply(
        VisionWidgetSettings widget,
        Brush borderBrush,
        double borderThickness,
        Brush accentBrush
    )
    {
        _widget = widget;
        // Flag widgets never skew; the stored value is zeroed here and UpdateShape also forces 0
        // for them.
        if (_kind == VisionWidgetKind.Flag)
        {
            _widget.WindowSkewDegrees = 0;
        }

        var handleBrush = CreateEditBrush();
        _skewHandle.Background = handleBrush;
        _radiusHandle.Background = handleBrush;
        _resizeHandle.Background = handleBrush;
        _moveButton.Background = handleBrush;
        _resetSkewButton.Background = handleBrush;
        _editOutline.BorderBrush = handleBrush;
        UpdateShape();
    }

    /// <summary>
    /// Flag widgets keep the skew handle and the reset button hidden even in edit mode, matching
    /// the zero skew enforced in Apply.
    /// </summary>
    public void SetEditMode(bool enabled)
    {
        var visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        _editOutline.Visibility = visibility;
        _moveButton.Visibility = visibility;
        _resizeHandle.Visibility = visibility;
        _skewHandle.Visibility = enabled && _kind != VisionWidgetKind.Flag
            ? Visibility.Visible
            : Visibility.Collapsed;
        _resetSkewButton.Visibility = enabled && _kind != VisionWidgetKind.Flag
            ? Visibility.Visible
            : Visibility.Collapsed;
        _radiusHandle.Visibility = visibility;
    }

    private static Brush CreateEditBrush()
    {
        return new SolidColorBrush(Color.FromRgb(255, 35, 50));
    }

    /// <summary>
    /// Marking the event handled keeps the Button from treating the press as a click. DragMove
    /// throws InvalidOperationException when the left button is no longer down, and that case is
    /// ignored.
    /// </summary>
    private void MoveButton_PreviewMouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e
    )
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        e.Handled = true;
        try
        {
            _window.DragMove();
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Limits fall back to 1 for an unset minimum and to double.MaxValue for the default infinite
    /// maximum. Each maximum is at least its minimum, so Math.Clamp cannot throw.
    /// </summary>
    private void ResizeHandle_DragDelta(object sender, DragDeltaEventArgs e)
    {
        var minimumWidth = double.IsNaN(_window.MinWidth) ? 1 : Math.Max(1, _window.MinWidth);
        var minimumHeight = double.IsNaN(_window.MinHeight) ? 1 : Math.Max(1, _window.MinHeight);
        var maximumWidth = double.IsInfinity(_window.MaxWidth)
            ? double.MaxValue
            : Math.Max(minimumWidth, _window.MaxWidth);
        var maximumHeight = double.IsInfinity(_window.MaxHeight)
            ? double.MaxValue
            : Math.Max(minimumHeight, _window.MaxHeight);
        // The thumb is rotated 45°, so its drag deltas come in rotated axes. Passing them through
        // its rotation matrix maps them back to window axes: a thumb delta of (10, 0) becomes
        // about (7.07, 7.07).
        var delta = _resizeHandle.RenderTransform.Value.Transform(
            new Vector(e.HorizontalChange, e.VerticalChange)
        );
        // The new size is built from ActualWidth and ActualHeight plus the delta, not from Width
        // and Height, which may be NaN.
        _window.Width = Math.Clamp(
            _window.ActualWidth + delta.X,
            minimumWidth,
            maximumWidth
        );
        _window.Height = Math.Clamp(
            _window.ActualHeight + delta.Y,
            minimumHeight,
            maximumHeight
        );
        ResizeChanged?.Invoke(_window.Width, _window.Height);
    }

    private void ResizeHandle_DragStarted(object sender, DragStartedEventArgs e)
    {
        ResizeStarted?.Invoke(
            Math.Max(1, _window.ActualWidth),
            Math.Max(1, _window.ActualHeight)
        );
    }

    private void ResizeHandle_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        ResizeCompleted?.Invoke();
    }

    /// <summary>
    /// Clears both the drag value and the stored skew, then saves at once, because no
    /// drag-completed event follows a click.
    /// </summary>
    private void ResetSkewButton_Click(object sender, RoutedEventArgs e)
    {
        if (_widget is null)
        {
            return;
        }

        _skewDragDegrees = 0;
        _widget.WindowSkewDegrees = 0;
        UpdateShape();
        ShapeChanged?.Invoke();
        SaveShapeSettings();
        e.Handled = true;
    }

    private void SkewHandle_DragStarted(object sender, DragStartedEventArgs e)
    {
        // Starts from the stored skew, or 0 without settings, so a new drag continues from the
        // snapped value.
        _skewDragDegrees = _widget?.WindowSkewDegrees ?? 0;
        _skewDragStartDegrees = _skewDragDegrees;
        _skewDragStartMouseX = Mouse.GetPosition(_window).X;
    }

    private void RadiusHandle_DragStarted(object sender, DragStartedEventArgs e)
    {
        // A null CornerRadius in the settings falls back to the card's current top-left radius.
        _radiusDragStartRadius = _widget?.CornerRadius ?? _card.CornerRadius.TopLeft;
        _radiusDragStartMouseX = Mouse.GetPosition(_window).X;
    }

    /// <summary>
    /// A 15×15 thumb rotated 45° about its centre appears as a diamond. It starts collapsed and is
    /// added to the overlay host above the content.
    /// </summary>
    private Thumb CreateHandle(
        HorizontalAlignment horizontalAlignment,
        VerticalAlignment verticalAlignment,
        Thickness margin,
        Cursor cursor,
        string tooltip
    )
    {
        var handle = new Thumb
        {
            Width = 15,
            Height = 15,
            HorizontalAlignment = horizontalAlignment,
            VerticalAlignment = verticalAlignment,
            Margin = margin,
            Cursor = cursor,
            ToolTip = tooltip,
            Visibility = Visibility.Collapsed,
            Opacity = 0.92,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(45)
        };
        Panel.SetZIndex(handle, 9001);
        SpanWholeGrid(handle);
        _overlayHost.Children.Add(handle);
        return handle;
    }

    /// <summary>
    /// A span of 99 lets the element cover every row and column of a host grid with fewer than
    /// that.
    /// </summary>
    private static void SpanWholeGrid(UIElement element)
    {
        Grid.SetRow(element, 0);
        Grid.SetColumn(element, 0);
        Grid.SetRowSpan(element, 99);
        Grid.SetColumnSpan(element, 99);
    }

    private void SkewHandle_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (_widget is null)
        {
            return;
        }

        // Each pixel moved right lowers the skew by 0.02°: a 100 px drag from 0 gives -2°, and 700
        // px reaches the ±14° limit.
        var horizontalDrag = Mouse.GetPosition(_window).X - _skewDragStartMouseX;
        _skewDragDegrees = Math.Clamp(
            _skewDragStartDegrees - (horizontalDrag * 0.02),
            -14,
            14
        );
        // Values within 0.65° of zero are stored as 0, so the card snaps back to straight: -0.5°
        // is stored as 0.
        _widget.WindowSkewDegrees = Math.Abs(_skewDragDegrees) < 0.65 ? 0 : _skewDragDegrees;
        UpdateShape();
        ShapeChanged?.Invoke();
    }

    private void RadiusHandle_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (_widget is null)
        {
            return;
        }

        // Each pixel changes the radius by 0.35, clamped to 0–60: a start of 10 and a 40 px drag
        // gives 24. It is saved only when the drag completes.
        var horizontalDrag = Mouse.GetPosition(_window).X - _radiusDragStartMouseX;
        _widget.CornerRadius = Math.Clamp(
            _radiusDragStartRadius + (horizontalDrag * 0.35),
            0,
            60
        );
        UpdateShape();
    }

    /// <summary>
    /// Shared by the skew and radius handles; both persist through SaveShapeSettings when a drag
    /// ends.
    /// </summary>
    private void Handle_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (_widget is null)
        {
            return;
        }

        SaveShapeSettings();
    }

    /// <summary>
    /// Loads the full saved settings fresh, creates the Vision section if it is missing, and copies
    /// only skew and corner radius into the stored entry for this kind. Other stored widget values
    /// keep what the file already held.
    /// </summary>
    private void SaveShapeSettings()
    {
        if (_widget is null)
        {
            return;
        }

        var settingsService = new SettingsService(null);
        var settings = settingsService.Load();
        settings.Vision ??= new VisionSettings();
        var widget = settings.Vision.GetWidget(_kind);
        widget.WindowSkewDegrees = _widget.WindowSkewDegrees;
        widget.CornerRadius = _widget.CornerRadius;
        settingsService.Save(settings);
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateShape();
    }

    /// <summary>
    /// Called after Apply, on each skew or radius change, on reset and on window resize. It sets
    /// the card radius and content clip, then either clears all skew state or builds the slant
    /// matrix, the window clip and the content compensation.
    /// </summary>
    private void UpdateShape()
    {
        if (_widget is null)
        {
            return;
        }

        // The radius uses the same 0–60 range as the radius drag, and skew the same ±14° as the
        // skew drag.
        var radius = Math.Clamp(_widget.CornerRadius ?? _card.CornerRadius.TopLeft, 0, 60);
        var skew = _kind == VisionWidgetKind.Flag
            ? 0
            : Math.Clamp(_widget.WindowSkewDegrees, -14, 14);

        _card.CornerRadius = new CornerRadius(radius);
        _editOutline.CornerRadius = new CornerRadius(radius);
        // Rounding is done by the content clip and the card's own CornerRadius, so any earlier
        // card clip is dropped.
        _card.Clip = null;
        _shapeRadius = radius;
        ApplyRoundedContentClip(radius);

        // Near-zero skew, or a card not yet laid out (1 px or less), resets the card transform,
        // window clip and content transforms. A later SizeChanged calls this again once the card
        // has a size.
        if (Math.Abs(skew) < 0.05 || _card.ActualWidth <= 1 || _card.ActualHeight <= 1)
        {
            _card.RenderTransform = Transform.Identity;
            _window.Clip = null;
            _contentCompensationEnabled = false;
            _contentCompensationMatrix = Matrix.Identity;
            ApplyContentCompensation();
            return;
        }

        var width = _card.ActualWidth;
        var height = _card.ActualHeight;
        // Horizontal offset of the bottom edge. Example: skew 10° and height 200 give tan(10°)·200
        // ≈ 35.3 px. With width 300 the cap is min(90, 66) = 66, so 35.3 is kept.
        var slant = Math.Tan((skew * Math.PI) / 180.0) * height;
        var maximumSlant = Math.Min(90, width * 0.22);
        var clampedSlant = Math.Clamp(slant, -maximumSlant, maximumSlant);
        // Narrowing the card by the slant keeps the slanted shape inside the original width. In
        // the example the scale is 1 − 35.3/300 ≈ 0.882, and the 0.78 floor matches the 22% slant
        // cap.
        var horizontalScale = Math.Max(0.78, 1.0 - (Math.Abs(clampedSlant) / width));
        var verticalSkew = clampedSlant / height;
        // A negative slant would push the bottom-left corner past x = 0, so the card is shifted
        // right by that amount. With a slant of -35.3 the bottom-left lands at 0 and the top-left
        // at 35.3.
        var horizontalShift = clampedSlant < 0 ? -clampedSlant : 0;
        var matrix = new Matrix(
            horizontalScale,
            0,
            verticalSkew,
            1,
            horizontalShift,
            0
        );
        // The origin must be (0,0) so that horizontalShift alone positions the card; a centred
        // origin would move it further.
        _card.RenderTransformOrigin = new Point(0, 0);
        _card.RenderTransform = new MatrixTransform(matrix);
        // The window is clipped to the slanted outline, so the area outside the card is neither
        // drawn nor hit-tested.
        ApplyWindowShapeClip(matrix, width, height);

        // Same scale and slant without the shift; its inverse undoes the card's distortion on
        // content. Its determinant equals horizontalScale, which is at least 0.78, so the inverse
        // exists.
        var inverseLinearMatrix = new Matrix(
            horizontalScale,
            0,
            verticalSkew,
            1,
            0,
            0
        );
        if (inverseLinearMatrix.HasInverse)
        {
            inverseLinearMatrix.Invert();
            _contentCompensationMatrix = inverseLinearMatrix;
            _contentCompensationEnabled = true;
            // Applied now, and again at Loaded priority after pending layout has run, because the
            // per-element shifts depend on laid-out positions.
            ApplyContentCompensation();
            _window.Dispatcher.BeginInvoke(
                new Action(ApplyContentCompensation),
                DispatcherPriority.Loaded
            );
        }
    }

    private void OverlayHost_LayoutUpdated(object? sender, EventArgs e)
    {
        ApplyRoundedContentClip(_shapeRadius);
        if (_contentCompensationEnabled)
        {
            ApplyContentCompensation();
        }
    }

    private void ApplyContentCompensation()
    {
        ApplyContentCompensation(_overlayHost);
    }

    /// <summary>
    /// Recursive walk over the host's visual tree. Editing elements and elements tagged
    /// ShapeCompensationExcluded are skipped with their whole subtrees. TextBlocks, Images and the
    /// tagged groups get the inverse matrix about their centre. Groups are not descended into, so
    /// their children are not compensated a second time.
    /// </summary>
    private void ApplyContentCompensation(DependencyObject parent)
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(parent, index);
            if (
                ReferenceEquals(child, _editOutline)
                || ReferenceEquals(child, _moveButton)
                || ReferenceEquals(child, _resizeHandle)
                || ReferenceEquals(child, _skewHandle)
                || ReferenceEquals(child, _radiusHandle)
                || ReferenceEquals(child, _resetSkewButton)
            )
            {
                continue;
            }

            var tag = (child as FrameworkElement)?.Tag as string;
            if (tag == "ShapeCompensationExcluded")
            {
                continue;
            }
            var isShapeGroup = tag is "Driver" or "CarLogo" or "ShapeCompensationGroup";
            if (child is TextBlock or Image || isShapeGroup)
            {
                var element = (FrameworkElement)child;
                element.RenderTransformOrigin = new Point(0.5, 0.5);
                if (_contentCompensationEnabled)
                {
                    var matrix = _contentCompensationMatrix;
                    // The group tag gets an offset that keeps its untransformed position.
                    // TextBlocks, Images and the other tags get the offset that keeps them inside
                    // the card.
                    matrix.OffsetX = tag == "ShapeCompensationGroup"
                        ? CalculateGroupCompensationShift(element, matrix)
                        : CalculateSafeHorizontalShift(element, matrix);
                    // A new transform is assigned only when the matrix differs, so repeated layout
                    // passes with nothing changed do not replace it.
                    if (element.RenderTransform is not MatrixTransform currentTransform
                        || !currentTransform.Matrix.Equals(matrix))
                    {
                        element.RenderTransform = new MatrixTransform(matrix);
                    }
                }
                else if (!element.RenderTransform.Value.IsIdentity)
                {
                    element.RenderTransform = Transform.Identity;
                }
            }

            if (!isShapeGroup)
            {
                ApplyContentCompensation(child);
            }
        }
    }

    /// <summary>
    /// Clips the card's child to a rounded rectangle whose radius is the outer radius minus the
    /// widest border side, capped at half the smaller side. Example: radius 16 and border 2 give
    /// 14, but on a 100×20 child the cap is 10.
    /// </summary>
    private void ApplyRoundedContentClip(double radius)
    {
        if (_card.Child is not FrameworkElement contentRoot)
        {
            return;
        }

        var width = Math.Max(0, contentRoot.ActualWidth);
        var height = Math.Max(0, contentRoot.ActualHeight);
        var borderInset = Math.Max(
            Math.Max(_card.BorderThickness.Left, _card.BorderThickness.Right),
            Math.Max(_card.BorderThickness.Top, _card.BorderThickness.Bottom)
        );
        var contentRadius = Math.Min(
            Math.Max(0, radius - borderInset),
            Math.Min(width, height) / 2
        );
        var clipRectangle = new Rect(0, 0, width, height);
        // An unchanged rectangle with radii within 0.01 keeps the current clip, so layout passes
        // do not assign new geometry each time.
        if (
            contentRoot.Clip is RectangleGeometry currentClip
            && currentClip.Rect.Equals(clipRectangle)
            && Math.Abs(currentClip.RadiusX - contentRadius) < 0.01
            && Math.Abs(currentClip.RadiusY - contentRadius) < 0.01
        )
        {
            return;
        }

        contentRoot.Clip = width > 0 && height > 0
            ? new RectangleGeometry(
                clipRectangle,
                contentRadius,
                contentRadius
            )
            : null;
    }

    /// <summary>
    /// Maps the four corners of the width×height rectangle through the shape matrix and builds a
    /// filled, closed quadrilateral. It is frozen before being set as the window clip.
    /// </summary>
    private void ApplyWindowShapeClip(Matrix shapeMatrix, double width, double height)
    {
        var topLeft = shapeMatrix.Transform(new Point(0, 0));
        var topRight = shapeMatrix.Transform(new Point(width, 0));
        var bottomRight = shapeMatrix.Transform(new Point(width, height));
        var bottomLeft = shapeMatrix.Transform(new Point(0, height));
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(topLeft, isFilled: true, isClosed: true);
            context.LineTo(topRight, isStroked: true, isSmoothJoin: false);
            context.LineTo(bottomRight, isStroked: true, isSmoothJoin: false);
            context.LineTo(bottomLeft, isStroked: true, isSmoothJoin: false);
        }
        geometry.Freeze();
        _window.Clip = geometry;
    }

    /// <summary>
    /// Returns an offset that keeps the element's visible span within 7 px of the card's left and
    /// right edges, plus the extra inset where the rounded corner cuts in at the element's vertical
    /// centre. It returns 0 when sizes are missing or the element is not inside the card.
    /// </summary>
    private double CalculateSafeHorizontalShift(FrameworkElement element, Matrix elementMatrix)
    {
        const double cornerMargin = 7;
        if (_card.ActualWidth <= 1 || element.ActualWidth <= 0 || element.ActualHeight <= 0)
        {
            return 0;
        }

        if (!TryGetUntransformedPosition(element, out var position))
        {
            return 0;
        }

        var elementWidth = element.ActualWidth;
        var contentWidth = elementWidth;
        var contentInset = 0d;
        // For text only the drawn span counts: the measured text width, placed by its alignment
        // inside the block.
        if (element is TextBlock textBlock)
        {
            contentWidth = MeasureTextWidth(textBlock);
            contentInset = textBlock.TextAlignment switch
            {
                TextAlignment.Right => elementWidth - contentWidth,
                TextAlignment.Center => (elementWidth - contentWidth) / 2,
                _ => 0
            };
        }

        var elementCenterY = position.Y + element.ActualHeight / 2;
        var cornerInset = CalculateCornerInset(elementCenterY);
        var requiredMargin = cornerMargin + cornerInset;
        var originX = elementWidth / 2;
        var originY = element.ActualHeight / 2;
        var minimumX = double.PositiveInfinity;
        var maximumX = double.NegativeInfinity;

        // Index % 2 picks the left or right edge and index / 2 the top or bottom. Each corner is
        // taken relative to the element centre (the transform origin) and passed through the
        // linear part of the matrix.
        for (var index = 0; index < 4; index++)
        {
            var pointX = contentInset + ((index % 2) * contentWidth) - originX;
            var pointY = ((index / 2) * element.ActualHeight) - originY;
            var transformedRelativeX =
                (pointX * elementMatrix.M11)
                + (pointY * elementMatrix.M21)
                + originX;
            minimumX = Math.Min(minimumX, position.X + transformedRelativeX);
            maximumX = Math.Max(maximumX, position.X + transformedRelativeX);
        }

        // If a valid range exists, the offset nearest zero is used. Example: a minimum X of 3
        // needs a shift of at least 4; with card width 300 and a maximum X of 280, the range is 4
        // to 13, so the result is 4. If the element is too wide for the range, the midpoint splits
        // the overflow evenly.
        var minShift = requiredMargin - minimumX;
        var maxShift = _card.ActualWidth - requiredMargin - maximumX;
        if (minShift <= maxShift)
        {
            return Math.Clamp(0, minShift, maxShift);
        }

        return (minShift + maxShift) / 2;
    }

    /// <summary>
    /// Recovers the card's scale and slant from the inverse matrix, finds where the card transform
    /// moves the group's centre, less half its width, and returns the gap to the untransformed
    /// position. The gap is divided by the scale because the card transform scales this offset
    /// again. Example: scale 0.882, slant 0.176, a group at (100,50) sized 40×20 gives ≈96.4 and an
    /// offset of ≈4.08.
    /// </summary>
    private double CalculateGroupCompensationShift(
        FrameworkElement element,
        Matrix inverseLinearMatrix
    )
    {
        if (
            !TryGetUntransformedPosition(element, out var position)
            || Math.Abs(inverseLinearMatrix.M11) < 0.0001
        )
        {
            return 0;
        }

        var scale = 1 / inverseLinearMatrix.M11;
        var verticalSkew = -inverseLinearMatrix.M21 * scale;
        var cardOffsetX = _card.RenderTransform is MatrixTransform cardTransform
            ? cardTransform.Matrix.OffsetX
            : 0;
        var originX = element.ActualWidth / 2;
        var originY = element.ActualHeight / 2;
        var transformedCenterX =
            (scale * (position.X + originX))
            + (verticalSkew * (position.Y + originY))
            - originX
            + cardOffsetX;
        return (position.X - transformedCenterX) / scale;
    }

    /// <summary>
    /// Adds up the layout offsets from the element up to the card; these exclude render transforms,
    /// hence untransformed. It returns false when the card is not an ancestor.
    /// </summary>
    private bool TryGetUntransformedPosition(
        FrameworkElement element,
        out Point position
    )
    {
        position = new Point(0, 0);
        DependencyObject? current = element;
        while (current is not null && !ReferenceEquals(current, _card))
        {
            if (current is Visual visual)
            {
                var offset = VisualTreeHelper.GetOffset(visual);
                position.Offset(offset.X, offset.Y);
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return ReferenceEquals(current, _card);
    }

    /// <summary>
    /// How far the rounded corner cuts in horizontally at height centerY. Example: radius 20 and
    /// centerY 5 give a distance of 5, so 20 − √(400 − 15²) ≈ 6.77. The result is 0 once the
    /// distance from the nearer edge reaches the radius.
    /// </summary>
    private double CalculateCornerInset(double centerY)
    {
        var radius = Math.Min(
            _shapeRadius,
            Math.Min(_card.ActualWidth, _card.ActualHeight) / 2
        );
        if (radius <= 0)
        {
            return 0;
        }

        var distanceFromCenter = Math.Min(
            Math.Max(0, centerY),
            Math.Max(0, _card.ActualHeight - centerY)
        );
        if (distanceFromCenter >= radius)
        {
            return 0;
        }

        var fromCenter = radius - distanceFromCenter;
        var clippedDistance = Math.Sqrt(Math.Max(0, radius * radius - fromCenter * fromCenter));
        return radius - clippedDistance;
    }

    /// <summary>
    /// The result is capped at the block's ActualWidth, and trailing spaces are included in the
    /// width. On a cache miss the old entry is removed first, because ConditionalWeakTable.Add
    /// throws for an existing key.
    /// </summary>
    private double MeasureTextWidth(TextBlock textBlock)
    {
        if (string.IsNullOrEmpty(textBlock.Text))
        {
            return 0;
        }

        var dpi = VisualTreeHelper.GetDpi(textBlock).PixelsPerDip;
        var culture = System.Globalization.CultureInfo.CurrentUICulture.Name;
        if (
            _textMeasurements.TryGetValue(textBlock, out var cachedMeasurement)
            && cachedMeasurement.Text == textBlock.Text
            && cachedMeasurement.Family.Equals(textBlock.FontFamily)
            && cachedMeasurement.Style == textBlock.FontStyle
            && cachedMeasurement.Weight == textBlock.FontWeight
            && cachedMeasurement.Stretch == textBlock.FontStretch
            && cachedMeasurement.Size == textBlock.FontSize
            && cachedMeasurement.Direction == textBlock.FlowDirection
            && cachedMeasurement.Culture == culture
            && cachedMeasurement.Dpi == dpi
        )
        {
            return Math.Min(textBlock.ActualWidth, cachedMeasurement.Width);
        }

        var formattedText = new FormattedText(
            textBlock.Text,
            System.Globalization.CultureInfo.CurrentUICulture,
            textBlock.FlowDirection,
            new Typeface(
                textBlock.FontFamily,
                textBlock.FontStyle,
                textBlock.FontWeight,
                textBlock.FontStretch
            ),
            textBlock.FontSize,
            textBlock.Foreground,
            VisualTreeHelper.GetDpi(textBlock).PixelsPerDip
        );
        _textMeasurements.Remove(textBlock);
        _textMeasurements.Add(
            textBlock,
            new TextMeasurement(
                textBlock.Text,
                textBlock.FontFamily,
                textBlock.FontStyle,
                textBlock.FontWeight,
                textBlock.FontStretch,
                textBlock.FontSize,
                textBlock.FlowDirection,
                culture,
                dpi,
                formattedText.WidthIncludingTrailingWhitespace
            )
        );
        return Math.Min(textBlock.ActualWidth, formattedText.WidthIncludingTrailingWhitespace);
    }

    /// <summary>
    /// Records every input that affects the measured width, together with the width itself.
    /// </summary>
    private sealed record TextMeasurement(
        string Text,
        FontFamily Family,
        FontStyle Style,
        FontWeight Weight,
        FontStretch Stretch,
        double Size,
        FlowDirection Direction,
        string Culture,
        double Dpi,
        double Width
    );

    /// <summary>
    /// The flag makes repeat calls do nothing. The window clip is cleared and every handler
    /// attached in the constructor is detached.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _window.Clip = null;
        _window.SizeChanged -= Window_SizeChanged;
        _overlayHost.LayoutUpdated -= OverlayHost_LayoutUpdated;
        _skewHandle.DragDelta -= SkewHandle_DragDelta;
        _skewHandle.DragStarted -= SkewHandle_DragStarted;
        _radiusHandle.DragDelta -= RadiusHandle_DragDelta;
        _radiusHandle.DragStarted -= RadiusHandle_DragStarted;
        _skewHandle.DragCompleted -= Handle_DragCompleted;
        _radiusHandle.DragCompleted -= Handle_DragCompleted;
        _resizeHandle.DragStarted -= ResizeHandle_DragStarted;
        _resizeHandle.DragDelta -= ResizeHandle_DragDelta;
        _resizeHandle.DragCompleted -= ResizeHandle_DragCompleted;
        _moveButton.PreviewMouseLeftButtonDown -= MoveButton_PreviewMouseLeftButtonDown;
        _resetSkewButton.Click -= ResetSkewButton_Click;
    }
}
