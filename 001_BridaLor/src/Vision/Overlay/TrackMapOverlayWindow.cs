/*
 * Shows a floating overlay with a track outline, an optional pit lane, a start/finish line, turn
 * numbers and one animated marker per car. Snapshots arrive through UpdateSnapshot and styling
 * through ApplySettings. The path, pit path and turn lists are redrawn only when a snapshot
 * carries a different list instance. Car markers are matched by car index, given a new target on
 * each snapshot, and slid toward it by the WPF per-frame rendering callback at 30 or 60 frames per
 * second. When the rendering backend reports CPU mode, the vector track shapes are hidden and
 * replaced by a bitmap rendered from the same geometry. In edit mode the window can be dragged,
 * resized and rotated, and BoundsChanged and RotationChanged report the results.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BridaLor.Vision.TrackMap;

namespace BridaLor.Vision.Overlay;

public partial class TrackMapOverlayWindow : Window
{
    /// <summary>
    /// These are the Win32 index for the extended window style and three extended-style flags,
    /// combined in ApplyExtendedWindowStyle. They are typed long so they can be OR-ed into the
    /// style value read back as Int64.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x20L;
    private const long WsExToolWindow = 0x80L;
    private const long WsExNoActivate = 0x08000000L;
    /// <summary>
    /// These set the size of the logical drawing space. Normalized track coordinates are scaled by
    /// them, so (0.5, 0.2) becomes (500, 130), and the CPU fallback bitmap is rendered at the same
    /// 1000 by 650 pixels.
    /// </summary>
    private const double CanvasWidth = 1000;
    private const double CanvasHeight = 650;

    private bool _isEditMode;
    private bool _isResizing;
    private bool _isRotating;
    /// <summary>
    /// Starts at -1, which lies outside the clamped 0.5..2.5 range, so the first ApplyFontScale
    /// call never matches and always installs a transform.
    /// </summary>
    private double _appliedFontScale = -1;
    /// <summary>
    /// Rotation drag state: the map angle when the drag began and the pointer angle around the
    /// viewbox centre at that moment. During the drag the new map angle is the start angle plus the
    /// pointer's change.
    /// </summary>
    private double _rotationStartAngle;
    private double _rotationStartDegrees;
    /// <summary>
    /// Resize drag state captured on mouse down. During the drag the window size is the start size
    /// plus the pointer's offset from this point.
    /// </summary>
    private System.Windows.Point _resizeStart;
    private double _resizeStartWidth;
    private double _resizeStartHeight;
    /// <summary>
    /// Bound item collections for markers and turn labels. _markerViewsByCarIdx indexes the same
    /// MarkerView instances by car index, so every add or remove must update both.
    /// </summary>
    private readonly ObservableCollection<MarkerView> _markerViews = [];
    private readonly ObservableCollection<TurnLabelView> _turnLabelViews = [];
    private readonly Dictionary<int, MarkerView> _markerViewsByCarIdx = [];
    /// <summary>
    /// These hold the last list instances drawn. They are compared by reference, not content, so a
    /// snapshot that reuses the same list skips redrawing.
    /// </summary>
    private IReadOnlyList<TrackMapPoint>? _lastPath;
    private IReadOnlyList<TrackMapPoint>? _lastPitPath;
    private IReadOnlyList<TrackMapTurnMarker>? _lastTurns;
    /// <summary>
    /// Timestamp of the last processed snapshot. It stays DateTime.MinValue until the first one,
    /// which UpdateMarkerTargets treats as having no previous sample.
    /// </summary>
    private DateTime _lastSnapshotTimestamp;
    /// <summary>
    /// Stopwatch ticks of the last marker frame, used to throttle CompositionTarget.Rendering to
    /// _markerAnimationFramesPerSecond.
    /// </summary>
    private long _lastMarkerRenderTicks;
    private int _markerAnimationFramesPerSecond = 60;
    /// <summary>
    /// True while at least one marker may still be moving, so the rendering callback can return
    /// early once every animation has finished.
    /// </summary>
    private bool _markerAnimationActive;
    private bool _showPitLane = true;
    private bool _showStartFinish = true;
    private bool _showTurnNumbers = true;
    private readonly VisionWindowShapeEditor _shapeEditor;
    /// <summary>
    /// Inputs the CPU bitmap was last rendered from. Geometries are compared by reference and
    /// thickness and flags by value, so the bitmap is rebuilt only when one of them changes.
    /// </summary>
    private (Geometry? Track, Geometry? Pit, double Thickness, bool ShowPit, bool ShowStartFinish)? _softwareTrackKey;
    /// <summary>
    /// NaN never equals any progress value, so after a reset the next unlearned snapshot always
    /// rebuilds the progress arc.
    /// </summary>
    private double _lastLearningProgress = double.NaN;
    /// <summary>
    /// Shared by all windows and keyed by colour text, fallback and opacity multiplier. The brushes
    /// are frozen, so one instance can be handed to many elements.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> BrushCache = new(StringComparer.OrdinalIgnoreCase);

    public event Action? BoundsChanged;
    public event Action<double>? RotationChanged;

    public TrackMapOverlayWindow()
    {
        InitializeComponent();
        _shapeEditor = new VisionWindowShapeEditor(this, OverlayCard, RootContentGrid, VisionWidgetKind.TrackMap);
        MarkerItemsControl.ItemsSource = _markerViews;
        TurnItemsControl.ItemsSource = _turnLabelViews;
        // Hooks the per-frame render callback that advances marker animation. The event is static,
        // so TrackMapOverlayWindow_Closed must unhook it or the window stays referenced and keeps
        // being called.
        CompositionTarget.Rendering += CompositionTarget_Rendering;
        Closed += TrackMapOverlayWindow_Closed;
        // The native window handle exists only from SourceInitialized on, so the extended styles
        // are first applied there.
        SourceInitialized += SourceInitializedHandler;
    }

    /// <summary>
    /// Pushes theme and widget settings into brushes, stroke sizes, row heights, visibility and
    /// rotation, then refreshes the CPU track bitmap if that backend is active. A transparent
    /// background also removes the border, the header row and the status row. Pit lane and
    /// start/finish visibility also depend on the last received paths, so turning a setting on
    /// never shows a line that has nothing to draw.
    /// </summary>
    public void ApplySettings(VisionSettings settings)
    {
        var theme = settings.GetThemeForWidget(VisionWidgetKind.TrackMap);
        var widget = settings.GetWidget(VisionWidgetKind.TrackMap);
        VisionOverlayThemeResources.Apply(this, theme, widget);
        OverlayCard.Background = widget.TrackMapTransparentBackground
            ? Brushes.Transparent
            : CreateBrush(theme.BackgroundColor, "#E612151B", theme.Opacity);
        OverlayCard.BorderBrush = CreateBrush(theme.MutedTextColor, "#594C5868", 0.35);
        OverlayCard.BorderThickness = widget.ShowBorder && !widget.TrackMapTransparentBackground
            ? new Thickness(theme.BorderThickness)
            : new Thickness(0);
        OverlayCard.CornerRadius = new CornerRadius(theme.CornerRadius);
        HeaderRow.Height = widget.ShowHeader && !widget.TrackMapTransparentBackground ? new GridLength(30) : new GridLength(0);
        StatusRow.Height = widget.TrackMapTransparentBackground ? new GridLength(0) : new GridLength(22);
        HeaderGrid.Background = CreateBrush(theme.HeaderBackgroundColor, "#F21D222B", theme.Opacity);
        FooterGrid.Background = CreateBrush(theme.FooterBackgroundColor, "#B91D222B", theme.Opacity);
        AccentBar.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E");
        EditBadge.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E", 0.8);
        ResizeHandle.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E", 0.75);
        LearningProgressBar.Foreground = CreateBrush(theme.AccentColor, "#FFFF3D2E");
        LearningProgressPath.Stroke = CreateBrush(theme.PositiveColor, "#FF4ED69C");
        MapRotateTransform.Angle = widget.TrackMapRotationDegrees;

        // All stroke widths derive from the clamped track width. A width of 10 gives a shadow of
        // max(18, 24) = 24, a start/finish line of 10 and a pit lane of 5.8. A width of 4 gives a
        // shadow of max(12, 9.6) = 12 and a start/finish line of 4.
        var trackThickness = Math.Clamp(widget.TrackMapTrackWidth, 2, 24);
        TrackPath.StrokeThickness = trackThickness;
        TrackShadowPath.StrokeThickness = Math.Max(trackThickness + 8, trackThickness * 2.4);
        StartFinishLine.StrokeThickness = Math.Clamp(trackThickness, 3, 18);
        PitLanePath.StrokeThickness = Math.Clamp(trackThickness * 0.58, 2, 12);
        _showPitLane = widget.TrackMapShowPitLane;
        _showStartFinish = widget.TrackMapShowStartFinish;
        _showTurnNumbers = widget.TrackMapShowTurnNumbers;
        PitLanePath.Visibility = _showPitLane && _lastPitPath is { Count: > 1 } ? Visibility.Visible : Visibility.Collapsed;
        StartFinishLine.Visibility = _showStartFinish && _lastPath is { Count: > 1 } ? Visibility.Visible : Visibility.Collapsed;
        TurnItemsControl.Visibility = _showTurnNumbers ? Visibility.Visible : Visibility.Collapsed;
        // Existing turn labels are updated in place. Labels built later by DrawTurns read the same
        // size and background straight from the widget.
        foreach (var marker in _turnLabelViews)
        {
            marker.SetSize(widget.TrackMapTurnLabelSize);
            marker.SetBackground(widget.TrackMapTurnNumberBackground);
        }

        // Eco performance mode halves the marker animation frame cap to 30.
        _markerAnimationFramesPerSecond = settings.PerformanceMode == VisionPerformanceMode.Eco ? 30 : 60;
        // Creates a new font family only when the name differs, ignoring case, which avoids a
        // needless relayout on repeated applies.
        if (!FontFamily.Source.Equals(theme.FontFamily, StringComparison.OrdinalIgnoreCase))
        {
            FontFamily = VisionFontCatalog.Create(theme.FontFamily);
        }
        ApplyFontScale(theme.FontScale);
        _shapeEditor.Apply(widget, OverlayCard.BorderBrush, widget.ShowBorder && !widget.TrackMapTransparentBackground ? theme.BorderThickness : 0, AccentBar.Background);
        Opacity = 1;
        // Runs last because it reads the stroke thickness and the show flags set above.
        RefreshSoftwareTrack();
    }

    /// <summary>
    /// Clamps the scale to 0.5..2.5 and ignores changes under 0.001. Repeated applies with the same
    /// scale therefore keep the existing transform instead of forcing a relayout.
    /// </summary>
    private void ApplyFontScale(double scale)
    {
        // Use LayoutTransform on RootContentGrid so all complex children (ProgressBar, canvas marker
        // paths, etc.) are laid out at their natural size and then scaled uniformly.
        scale = Math.Clamp(scale, 0.5, 2.5);
        if (Math.Abs(_appliedFontScale - scale) < 0.001)
        {
            return;
        }
        _appliedFontScale = scale;
        RootContentGrid.LayoutTransform = new ScaleTransform(scale, scale);
    }

    /// <summary>
    /// Applies one telemetry snapshot. A connected snapshot whose timestamp matches the last one is
    /// ignored as a duplicate. A disconnected snapshot always clears markers, paths and turn
    /// labels. For a connected snapshot, the learning overlay replaces the map until the track
    /// counts as learned. Markers get new targets timed from the gap to the previous snapshot.
    /// </summary>
    public void UpdateSnapshot(TrackMapSnapshot snapshot, VisionSettings settings)
    {
        if (snapshot.IsConnected && snapshot.TimestampUtc == _lastSnapshotTimestamp)
        {
            return;
        }
        // Kept before the field is overwritten so UpdateMarkerTargets can size the animation from
        // the real interval between snapshots.
        var previousSnapshotTimestamp = _lastSnapshotTimestamp;
        _lastSnapshotTimestamp = snapshot.TimestampUtc;

        // On disconnect every piece of per-session state is reset, including the reference caches,
        // so the first connected snapshot afterwards redraws everything.
        if (!snapshot.IsConnected)
        {
            // Only "en" selects English; any other language value gets the German text.
            TrackNameText.Text = Services.LocalizationService.CurrentLanguage == "en"
                ? "Waiting for iRacing …"
                : "Warte auf iRacing …";
            StatusText.Text = Services.LocalizationService.CurrentLanguage == "en"
                ? "Start an iRacing session"
                : "Starte eine iRacing-Session";
            _markerViews.Clear();
            _markerViewsByCarIdx.Clear();
            _markerAnimationActive = false;
            LearningProgressBar.Value = 0;
            LearningPercentText.Text = "0 %";
            _lastLearningProgress = double.NaN;
            LearningProgressPath.Data = null;
            LearningOverlay.Visibility = Visibility.Collapsed;
            MapViewbox.Visibility = Visibility.Visible;
            _lastPath = null;
            _lastPitPath = null;
            _lastTurns = null;
            _turnLabelViews.Clear();
            // Empty lists take the fewer-than-two-points branch, which nulls the geometries and
            // hides the start/finish line.
            DrawPath([]);
            DrawPitPath([]);
            RefreshSoftwareTrack();
            return;
        }

        TrackNameText.Text = string.IsNullOrWhiteSpace(snapshot.TrackConfiguration)
            ? snapshot.TrackName
            : $"{snapshot.TrackName} · {snapshot.TrackConfiguration}";
        // A bundled track takes precedence over a learned one, which takes precedence over the
        // learning percentage. For example, 12 markers and progress 0.437 while learning read
        // "Live · 12 cars · learning 44%".
        var en = Services.LocalizationService.CurrentLanguage == "en";
        StatusText.Text = snapshot.IsBundledTrack
            ? (en
                ? $"Live · {snapshot.Markers.Count} cars · preloaded track"
                : $"Live · {snapshot.Markers.Count} Fahrzeuge · vorinstallierte Strecke")
            : snapshot.IsLearnedTrack
                ? (en
                    ? $"Live · {snapshot.Markers.Count} cars · cached track"
                    : $"Live · {snapshot.Markers.Count} Fahrzeuge · gelernte Strecke")
                : (en
                    ? $"Live · {snapshot.Markers.Count} cars · learning {(snapshot.LearningProgress * 100):0}%"
                    : $"Live · {snapshot.Markers.Count} Fahrzeuge · lernt {(snapshot.LearningProgress * 100):0}%");
        // Progress in 0..1 is shown as 0..100, and a learned track forces the bar to full.
        LearningProgressBar.Value = snapshot.IsLearnedTrack ? 100 : snapshot.LearningProgress * 100;
        LearningPercentText.Text = $"{snapshot.LearningProgress * 100:0} %";
        // The arc geometry is rebuilt only when progress changes, not on every snapshot.
        if (!snapshot.IsLearnedTrack && snapshot.LearningProgress != _lastLearningProgress)
        {
            _lastLearningProgress = snapshot.LearningProgress;
            LearningProgressPath.Data = CreateProgressArc(snapshot.LearningProgress);
        }
        LearningProgressBar.Visibility = snapshot.IsLearnedTrack ? Visibility.Collapsed : Visibility.Visible;
        LearningOverlay.Visibility = snapshot.IsLearnedTrack ? Visibility.Collapsed : Visibility.Visible;
        MapViewbox.Visibility = snapshot.IsLearnedTrack ? Visibility.Visible : Visibility.Collapsed;
        // DrawPath also repositions the start/finish line, so it runs only when a new path
        // instance arrives.
        if (!ReferenceEquals(snapshot.Path, _lastPath))
        {
            _lastPath = snapshot.Path;
            DrawPath(snapshot.Path);
        }
        if (!ReferenceEquals(snapshot.PitPath, _lastPitPath))
        {
            _lastPitPath = snapshot.PitPath;
            DrawPitPath(snapshot.PitPath);
        }
        if (!ReferenceEquals(snapshot.Turns, _lastTurns))
        {
            _lastTurns = snapshot.Turns;
            DrawTurns(snapshot.Turns, settings.GetWidget(VisionWidgetKind.TrackMap));
        }
        // Markers are updated on every snapshot, since car positions change even when the track
        // lists do not.
        UpdateMarkerTargets(snapshot, settings, previousSnapshotTimestamp);
        RefreshSoftwareTrack();
    }

    /// <summary>
    /// Fallback for CPU rendering: hides the four vector shapes and shows the same geometries as a
    /// frozen bitmap instead. For any other backend it returns at once, so it is cheap to call
    /// after every snapshot and every settings change.
    /// </summary>
    private void RefreshSoftwareTrack()
    {
        if (Services.RenderingBackend.ActiveMode != "Cpu")
        {
            return;
        }

        // These are reapplied on every call because ApplySettings and the Draw methods can set the
        // shapes visible again. Hidden still reserves the shapes' layout space.
        TrackPath.Visibility = Visibility.Hidden;
        TrackShadowPath.Visibility = Visibility.Hidden;
        PitLanePath.Visibility = Visibility.Hidden;
        StartFinishLine.Visibility = Visibility.Hidden;
        SoftwareTrackImage.Visibility = Visibility.Visible;

        var key = (TrackPath.Data, PitLanePath.Data, TrackPath.StrokeThickness, _showPitLane, _showStartFinish);
        if (_softwareTrackKey is { } current
            && ReferenceEquals(current.Track, key.Item1)
            && ReferenceEquals(current.Pit, key.Item2)
            && current.Thickness == key.Item3
            && current.ShowPit == key.Item4
            && current.ShowStartFinish == key.Item5)
        {
            return;
        }

        _softwareTrackKey = key;
        // With no track there is nothing to draw, so the image is cleared. The key is already
        // stored, so later calls while the track stays empty return early.
        if (TrackPath.Data is null)
        {
            SoftwareTrackImage.Source = null;
            return;
        }

        var drawing = new DrawingVisual();
        using (var dc = drawing.RenderOpen())
        {
            // The pit lane is drawn first so it lies beneath the shadow and the track, and the
            // start/finish line is drawn last, on top.
            if (_showPitLane && PitLanePath.Data is not null)
            {
                // Dashed pens copy the shape's own StrokeDashArray.
                dc.DrawGeometry(null, CreatePen(PitLanePath, dashed: true), PitLanePath.Data);
            }
            dc.DrawGeometry(null, CreatePen(TrackShadowPath), TrackShadowPath.Data);
            dc.DrawGeometry(null, CreatePen(TrackPath), TrackPath.Data);
            if (_showStartFinish)
            {
                dc.DrawLine(CreatePen(StartFinishLine, dashed: true), new System.Windows.Point(StartFinishLine.X1, StartFinishLine.Y1), new System.Windows.Point(StartFinishLine.X2, StartFinishLine.Y2));
            }
        }

        // The pixel size equals CanvasWidth by CanvasHeight at 96 DPI, so one canvas unit maps to
        // one bitmap pixel.
        var bitmap = new RenderTargetBitmap(1000, 650, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        bitmap.Freeze();
        SoftwareTrackImage.Source = bitmap;
    }

    /// <summary>
    /// Builds the open arc drawn for the learning ring: a circle of radius 42 centred at (46, 46),
    /// starting at the top and running clockwise by the given fraction. Fractions at or below
    /// 0.0001 return an empty geometry.
    /// </summary>
    private static Geometry CreateProgressArc(double progress)
    {
        progress = Math.Clamp(progress, 0, 1);
        if (progress <= 0.0001)
        {
            return Geometry.Empty;
        }

        const double center = 46;
        const double radius = 42;
        var start = new System.Windows.Point(center, center - radius);
        var figure = new PathFigure
        {
            StartPoint = start,
            IsClosed = false
        };

        // A single arc whose end equals its start draws nothing, so a full circle is made from two
        // half arcs joined at the bottom point (46, 88).
        if (progress >= 0.9999)
        {
            figure.Segments.Add(new ArcSegment(new System.Windows.Point(center, center + radius), new System.Windows.Size(radius, radius), 0, false, SweepDirection.Clockwise, true));
            figure.Segments.Add(new ArcSegment(start, new System.Windows.Size(radius, radius), 0, false, SweepDirection.Clockwise, true));
        }
        else
        {
            // The fraction becomes an angle measured clockwise from the top. Progress 0.25 gives
            // π/2 and the end point (88, 46). Above 0.5 the large-arc flag is set, so 0.75 sweeps
            // the long way round to (4, 46).
            var angle = progress * Math.PI * 2;
            var endPoint = new System.Windows.Point(center + Math.Sin(angle) * radius, center - Math.Cos(angle) * radius);
            figure.Segments.Add(new ArcSegment(endPoint, new System.Windows.Size(radius, radius), 0, progress > 0.5, SweepDirection.Clockwise, true));
        }

        return new PathGeometry([figure]);
    }

    /// <summary>
    /// Turns the normalized racing line into a closed, unfilled polyline on the canvas, and shares
    /// one frozen geometry between the track and its shadow. With fewer than two points both are
    /// cleared and the start/finish line is hidden. Otherwise it also places the start/finish line
    /// across the first segment.
    /// </summary>
    private void DrawPath(IReadOnlyList<TrackMapPoint> points)
    {
        if (points.Count < 2)
        {
            TrackPath.Data = null;
            TrackShadowPath.Data = null;
            StartFinishLine.Visibility = Visibility.Collapsed;
            return;
        }

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // isClosed joins the last point back to the first, so the lap loop needs no duplicate
            // end point.
            context.BeginFigure(ToCanvasPoint(points[0]), isFilled: false, isClosed: true);
            for (var i = 1; i < points.Count; i++)
            {
                context.LineTo(ToCanvasPoint(points[i]), isStroked: true, isSmoothJoin: false);
            }
        }

        // Freezing makes the geometry immutable before the two paths share it, and
        // RefreshSoftwareTrack compares it by reference.
        geometry.Freeze();
        TrackPath.Data = geometry;
        TrackShadowPath.Data = geometry;

        // The start/finish line runs perpendicular to the first segment, 17 units to each side of
        // the first point. For example, start (100, 100) and next (110, 100) give dx 10, dy 0 and
        // normal (0, 17), so the line runs from (100, 83) to (100, 117). Math.Max keeps the length
        // at least 1, so two identical points do not divide by zero.
        var start = ToCanvasPoint(points[0]);
        var next = ToCanvasPoint(points[1]);
        var dx = next.X - start.X;
        var dy = next.Y - start.Y;
        var length = Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
        var normalX = -dy / length * 17;
        var normalY = dx / length * 17;
        StartFinishLine.X1 = start.X - normalX;
        StartFinishLine.Y1 = start.Y - normalY;
        StartFinishLine.X2 = start.X + normalX;
        StartFinishLine.Y2 = start.Y + normalY;
        StartFinishLine.Visibility = _showStartFinish ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Works like DrawPath but builds an open polyline, since the pit lane does not loop. Fewer
    /// than two points clears it.
    /// </summary>
    private void DrawPitPath(IReadOnlyList<TrackMapPoint> points)
    {
        if (points.Count < 2)
        {
            PitLanePath.Data = null;
            return;
        }

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(ToCanvasPoint(points[0]), isFilled: false, isClosed: false);
            for (var i = 1; i < points.Count; i++)
            {
                context.LineTo(ToCanvasPoint(points[i]), isStroked: true, isSmoothJoin: false);
            }
        }

        geometry.Freeze();
        PitLanePath.Data = geometry;
        PitLanePath.Visibility = _showPitLane ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds every turn label from scratch, each centred on its turn's canvas point and showing
    /// the turn number.
    /// </summary>
    private void DrawTurns(IReadOnlyList<TrackMapTurnMarker> turns, VisionWidgetSettings widget)
    {
        _turnLabelViews.Clear();
        foreach (var turn in turns)
        {
            var center = ToCanvasPoint(turn.Point);
            _turnLabelViews.Add(new TurnLabelView(turn.Number.ToString(), center.X, center.Y, widget.TrackMapTurnLabelSize, widget.TrackMapTurnNumberBackground));
        }
    }

    /// <summary>
    /// Reconciles marker views with the snapshot's cars by car index. New cars get a view placed at
    /// their target, existing views animate from where they are now, and cars no longer listed are
    /// removed. Transition time is 1.35 times the snapshot interval, clamped. Snapshots 50 ms apart
    /// give 0.0675 s. A 5 ms gap is raised to 0.012 s, then to the 0.022 s floor. The first
    /// snapshot assumes 0.100 s, giving the 0.120 s cap.
    /// </summary>
    private void UpdateMarkerTargets(TrackMapSnapshot snapshot, VisionSettings settings, DateTime previousSnapshotTimestamp)
    {
        var widget = settings.GetWidget(VisionWidgetKind.TrackMap);
        var theme = settings.GetThemeForWidget(VisionWidgetKind.TrackMap);
        // One shared timestamp for all markers, so their transitions start together.
        var changeTicks = Stopwatch.GetTimestamp();
        var sampleSeconds = previousSnapshotTimestamp == DateTime.MinValue
            ? 0.100
            : Math.Clamp((snapshot.TimestampUtc - previousSnapshotTimestamp).TotalSeconds, 0.012, 0.100);
        var transitionSeconds = Math.Clamp(sampleSeconds * 1.35, 0.022, 0.120);
        var activeCars = new HashSet<int>();

        foreach (var marker in snapshot.Markers)
        {
            activeCars.Add(marker.CarIdx);
            var point = ToCanvasPoint(marker.Point);
            var size = marker.IsPlayer ? widget.TrackMapPlayerMarkerSize : widget.TrackMapOtherMarkerSize;
            // The label is the car number when that option is on and a number exists, otherwise
            // the race position when above zero, otherwise a dot.
            var label = widget.ShowCarNumber && !string.IsNullOrWhiteSpace(marker.CarNumber) ? marker.CarNumber : marker.Position > 0 ? marker.Position.ToString() : "·";
            // Top-left corner that centres the marker on its point; a point x of 500 with size 20
            // gives x 490.
            var x = point.X - size / 2.0;
            var y = point.Y - size / 2.0;
            // The player uses its own colour, falling back to the theme accent. Cars on pit road
            // take the muted text colour at 78% opacity, and all other cars use the configured
            // colour.
            var background = marker.IsPlayer
                ? CreateBrush(widget.TrackMapPlayerMarkerColor, theme.AccentColor)
                : marker.IsOnPitRoad
                    ? CreateBrush(theme.MutedTextColor, "#FF667080", 0.78)
                    : CreateBrush(widget.TrackMapOtherMarkerColor, "#FF20262E");
            var border = marker.IsPlayer ? CreateBrush("#FFFFFFFF", "#FFFFFFFF") : CreateBrush("#FF8893A2", "#FF8893A2");

            if (!_markerViewsByCarIdx.TryGetValue(marker.CarIdx, out var markerView))
            {
                // A new view starts at its target, so the car appears in place instead of sliding
                // in.
                markerView = new MarkerView(marker.CarIdx, x, y);
                _markerViewsByCarIdx.Add(marker.CarIdx, markerView);
                _markerViews.Add(markerView);
            }
            // The player gets z-index 10 against 2 for the others, so it draws on top.
            markerView.UpdateAppearance(label, background, border, marker.IsPlayer ? 10 : 2, size);
            markerView.SetTarget(x, y, changeTicks, transitionSeconds);
        }

        // ToArray copies the keys first, because removing from a dictionary while enumerating it
        // throws.
        foreach (var carIdx in _markerViewsByCarIdx.Keys.Where(carIdx => !activeCars.Contains(carIdx)).ToArray())
        {
            var marker = _markerViewsByCarIdx[carIdx];
            _markerViewsByCarIdx.Remove(carIdx);
            _markerViews.Remove(marker);
        }

        // Set whenever any marker exists. The render callback clears it again once nothing is
        // moving.
        _markerAnimationActive = _markerViews.Count > 0;
    }

    /// <summary>
    /// Per-frame callback that skips when the window is hidden, nothing is animating, or less than
    /// one frame interval has passed. With a Stopwatch.Frequency of 10,000,000 and 60 fps, that
    /// interval is 166,666 ticks. Otherwise it advances every marker and keeps animating while any
    /// of them reports movement.
    /// </summary>
    private void CompositionTarget_Rendering(object? sender, EventArgs e)
    {
        if (!IsVisible || !_markerAnimationActive || _markerViews.Count == 0)
        {
            return;
        }

        var now = Stopwatch.GetTimestamp();
        var minimumTicks = Stopwatch.Frequency / _markerAnimationFramesPerSecond;
        if (now - _lastMarkerRenderTicks < minimumTicks)
        {
            return;
        }
        _lastMarkerRenderTicks = now;

        var markerAnimationActive = false;
        foreach (var marker in _markerViews)
        {
            markerAnimationActive |= marker.UpdateInterpolatedPosition(now);
        }
        _markerAnimationActive = markerAnimationActive;
    }

    /// <summary>
    /// Unhooks the static rendering event and disposes the shape editor. Removing this handler from
    /// Closed as well ensures it runs only once.
    /// </summary>
    private void TrackMapOverlayWindow_Closed(object? sender, EventArgs e)
    {
        CompositionTarget.Rendering -= CompositionTarget_Rendering;
        _shapeEditor.Dispose();
        Closed -= TrackMapOverlayWindow_Closed;
    }

    /// <summary>
    /// Bindable state for one car marker. The position moves linearly from a start point to a
    /// target over a set duration measured in Stopwatch ticks. Every property setter raises
    /// PropertyChanged only when the value actually changes.
    /// </summary>
    private sealed class MarkerView(int carIdx, double x, double y) : INotifyPropertyChanged
    {
        private double _x = x;
        private double _y = y;
        private double _startX = x;
        private double _startY = y;
        private double _targetX = x;
        private double _targetY = y;
        /// <summary>
        /// A duration of 0 means idle, and UpdateInterpolatedPosition then returns false at once.
        /// </summary>
        private long _animationStartTicks;
        private double _animationDurationSeconds;
        private string _label = string.Empty;
        private SolidColorBrush _background = Brushes.Transparent;
        private SolidColorBrush _border = Brushes.White;
        private int _zIndex;
        private double _size;

        public int CarIdx { get; } = carIdx;
        public double X
        {
            get => _x;
            private set => SetField(ref _x, value);
        }
        public double Y
        {
            get => _y;
            private set => SetField(ref _y, value);
        }
        public string Label
        {
            get => _label;
            private set => SetField(ref _label, value);
        }
        public SolidColorBrush Background
        {
            get => _background;
            private set => SetField(ref _background, value);
        }
        public SolidColorBrush Border
        {
            get => _border;
            private set => SetField(ref _border, value);
        }
        public int ZIndex
        {
            get => _zIndex;
            private set => SetField(ref _zIndex, value);
        }
        /// <summary>
        /// Radius derives from Size, so a size change also notifies Radius.
        /// </summary>
        public double Size
        {
            get => _size;
            private set
            {
                if (SetField(ref _size, value))
                {
                    OnPropertyChanged(nameof(Radius));
                }
            }
        }
        public double Radius => Size / 2.0;
        public event PropertyChangedEventHandler? PropertyChanged;

        public void UpdateAppearance(string label, SolidColorBrush background, SolidColorBrush border, int zIndex, double size)
        {
            Label = label;
            Background = background;
            Border = border;
            ZIndex = zIndex;
            Size = size;
        }

        /// <summary>
        /// Retargets from the current interpolated position, so a target that arrives
        /// mid-transition continues smoothly instead of jumping back. A move of more than 260
        /// canvas units snaps straight to the target with no animation.
        /// </summary>
        public void SetTarget(double x, double y, long now, double durationSeconds)
        {
            UpdateInterpolatedPosition(now);
            _startX = X;
            _startY = Y;
            var distance = Math.Sqrt((x - _startX) * (x - _startX) + (y - _startY) * (y - _startY));
            if (distance > 260)
            {
                X = x;
                Y = y;
                _startX = _targetX = x;
                _startY = _targetY = y;
                _animationDurationSeconds = 0;
                return;
            }
            _targetX = x;
            _targetY = y;
            _animationStartTicks = now;
            _animationDurationSeconds = durationSeconds;
        }

        /// <summary>
        /// Moves the position by the elapsed fraction of the duration, clamped to 0..1. For
        /// example, 30 ms into a 60 ms transition from x 100 to x 120 gives x 110. Returns true
        /// while still moving, and false once the target is reached, when the duration is also
        /// reset to idle.
        /// </summary>
        public bool UpdateInterpolatedPosition(long now)
        {
            if (_animationDurationSeconds <= 0)
            {
                return false;
            }
            var elapsedSeconds = (now - _animationStartTicks) / (double)Stopwatch.Frequency;
            var progress = Math.Clamp(elapsedSeconds / _animationDurationSeconds, 0, 1);
            var eased = progress;
            X = _startX + (_targetX - _startX) * eased;
            Y = _startY + (_targetY - _startY) * eased;
            if (progress >= 1)
            {
                _animationDurationSeconds = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stores the value and notifies only when it differs under the default comparer. The
        /// returned bool lets callers raise notifications for dependent properties.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Bindable state for one turn-number label with a fixed centre. X and Y are the top-left
    /// corner computed from the centre and the current Size, so they change whenever Size does.
    /// </summary>
    private sealed class TurnLabelView : INotifyPropertyChanged
    {
        private readonly double _centerX;
        private readonly double _centerY;
        private double _size;
        private double _fontSize;
        private Brush _background = Brushes.Transparent;
        private Thickness _borderThickness;

        public TurnLabelView(string label, double centerX, double centerY, double size, bool showBackground)
        {
            Label = label;
            _centerX = centerX;
            _centerY = centerY;
            SetSize(size);
            SetBackground(showBackground);
        }

        public string Label { get; }
        public double X => _centerX - Size / 2;
        public double Y => _centerY - Size / 2;
        public double Size
        {
            get => _size;
            private set => SetField(ref _size, value);
        }
        public double FontSize
        {
            get => _fontSize;
            private set => SetField(ref _fontSize, value);
        }
        public Brush Background
        {
            get => _background;
            private set => SetField(ref _background, value);
        }
        public Thickness BorderThickness
        {
            get => _borderThickness;
            private set => SetField(ref _borderThickness, value);
        }
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Clamps size to 14..60 and sets the font to 48% of it within 8..28. A size of 30 gives a
        /// font of 14.4 and a top-left corner 15 up and left of the centre. X and Y are notified
        /// only when the clamped size actually changes, since they derive from it.
        /// </summary>
        public void SetSize(double size)
        {
            var clamped = Math.Clamp(size, 14, 60);
            var positionChanged = Math.Abs(_size - clamped) > 0.001;
            Size = clamped;
            FontSize = Math.Clamp(clamped * 0.48, 8, 28);
            if (positionChanged)
            {
                OnPropertyChanged(nameof(X));
                OnPropertyChanged(nameof(Y));
            }
        }

        /// <summary>
        /// With the background on, a fixed dark brush and a 1-unit border are used; with it off,
        /// the label is transparent with no border.
        /// </summary>
        public void SetBackground(bool showBackground)
        {
            Background = showBackground ? CreateBrush("#E60A0D12", "#E60A0D12") : Brushes.Transparent;
            BorderThickness = showBackground ? new Thickness(1) : new Thickness(0);
        }

        private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Shows or hides the edit badge and handles, then reapplies the window styles. This clears the
    /// transparent and no-activate flags while editing and restores them afterwards.
    /// </summary>
    public void SetEditMode(bool enabled)
    {
        _isEditMode = enabled;
        _shapeEditor.SetEditMode(enabled);
        EditBadge.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        RotationHandle.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        ResizeHandle.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        ApplyExtendedWindowStyle();
    }

    /// <summary>
    /// The overlay stays topmost only while the host application is not the active one.
    /// </summary>
    public void SetHostApplicationActive(bool isActive)
    {
        Topmost = !isActive;
    }

    private void SourceInitializedHandler(object? sender, EventArgs e)
    {
        ApplyExtendedWindowStyle();
    }

    /// <summary>
    /// Reads the current extended style and always adds the tool-window flag. It then clears or
    /// sets the transparent and no-activate flags according to edit mode before writing the style
    /// back. Before the handle exists it does nothing; SourceInitializedHandler applies the style
    /// once the handle is created.
    /// </summary>
    private void ApplyExtendedWindowStyle()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var style = GetWindowLongPtr(handle, GwlExStyle).ToInt64();
        style |= WsExToolWindow;
        if (_isEditMode)
        {
            style &= ~WsExTransparent;
            style &= ~WsExNoActivate;
        }
        else
        {
            style |= WsExTransparent;
            style |= WsExNoActivate;
        }
        SetWindowLongPtr(handle, GwlExStyle, new IntPtr(style));
    }

    /// <summary>
    /// Moves the window only in edit mode. DragMove returns when the button is released, so
    /// BoundsChanged fires once, after the move ends.
    /// </summary>
    private void OverlayCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_isEditMode || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        DragMove();
        BoundsChanged?.Invoke();
    }

    /// <summary>
    /// Starts a resize: records the pointer and the current size, and captures the mouse so moves
    /// outside the handle keep arriving. Marking the event handled stops parent elements from also
    /// handling the press.
    /// </summary>
    private void ResizeHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_isEditMode)
        {
            return;
        }
        _isResizing = true;
        _resizeStart = e.GetPosition(this);
        _resizeStartWidth = ActualWidth;
        _resizeStartHeight = ActualHeight;
        ResizeHandle.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Starts a rotation, with the pointer angle measured in MapViewbox coordinates relative to the
    /// viewbox centre.
    /// </summary>
    private void RotationHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_isEditMode)
        {
            return;
        }

        _isRotating = true;
        _rotationStartDegrees = MapRotateTransform.Angle;
        _rotationStartAngle = GetPointerAngle(e.GetPosition(MapViewbox));
        RotationHandle.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// The new angle is the start angle plus the pointer's change, normalized into -180..180. For
    /// example, a start of 10° with the pointer moving from 0° to 45° gives 55°.
    /// </summary>
    private void RotationHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isRotating)
        {
            return;
        }

        var currentAngle = GetPointerAngle(e.GetPosition(MapViewbox));
        MapRotateTransform.Angle = NormalizeAngle(_rotationStartDegrees + currentAngle - _rotationStartAngle);
        e.Handled = true;
    }

    /// <summary>
    /// Ends the rotation and reports the final angle once, not on every move.
    /// </summary>
    private void RotationHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isRotating)
        {
            return;
        }

        _isRotating = false;
        RotationHandle.ReleaseMouseCapture();
        RotationChanged?.Invoke(MapRotateTransform.Angle);
        e.Handled = true;
    }

    /// <summary>
    /// Returns the pointer's angle around the viewbox centre in degrees, in -180..180. Screen y
    /// points down, so increasing angles turn clockwise.
    /// </summary>
    private double GetPointerAngle(System.Windows.Point point)
    {
        var center = new System.Windows.Point(MapViewbox.ActualWidth / 2, MapViewbox.ActualHeight / 2);
        return Math.Atan2(point.Y - center.Y, point.X - center.X) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Wraps the angle into -180..180; for example, 270 becomes -90 and -190 becomes 170.
    /// </summary>
    private static double NormalizeAngle(double angle)
    {
        while (angle > 180)
        {
            angle -= 360;
        }
        while (angle < -180)
        {
            angle += 360;
        }
        return angle;
    }

    /// <summary>
    /// Size follows the pointer's offset from the drag start and never drops below MinWidth or
    /// MinHeight.
    /// </summary>
    private void ResizeHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isResizing)
        {
            return;
        }
        var point = e.GetPosition(this);
        Width = Math.Max(MinWidth, _resizeStartWidth + point.X - _resizeStart.X);
        Height = Math.Max(MinHeight, _resizeStartHeight + point.Y - _resizeStart.Y);
        e.Handled = true;
    }

    /// <summary>
    /// Ends the resize, releases the mouse capture and reports the new bounds.
    /// </summary>
    private void ResizeHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isResizing)
        {
            return;
        }
        _isResizing = false;
        ResizeHandle.ReleaseMouseCapture();
        BoundsChanged?.Invoke();
        e.Handled = true;
    }

    /// <summary>
    /// Scales normalized 0..1 track coordinates onto the 1000 by 650 canvas.
    /// </summary>
    private static System.Windows.Point ToCanvasPoint(TrackMapPoint point) => new(point.X * CanvasWidth, point.Y * CanvasHeight);

    /// <summary>
    /// Parses the colour text, using the fallback if parsing throws. It then scales the alpha by
    /// the multiplier, clamped to 0..255, and freezes and caches the brush. An opaque colour with
    /// multiplier 0.8 gets alpha 204. The key formats the multiplier to three decimals, so
    /// multipliers equal at that precision share one brush.
    /// </summary>
    private static SolidColorBrush CreateBrush(string value, string fallback, double opacityMultiplier = 1)
    {
        var cacheKey = $"{value}|{fallback}|{opacityMultiplier:0.###}";
        if (BrushCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        Color color;
        try
        {
            color = (Color)ColorConverter.ConvertFromString(value);
        }
        catch
        {
            color = (Color)ColorConverter.ConvertFromString(fallback);
        }

        color.A = (byte)Math.Clamp(color.A * opacityMultiplier, 0, 255);
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        BrushCache[cacheKey] = brush;
        return brush;
    }

    /// <summary>
    /// Builds a frozen pen from a shape's stroke and thickness with round caps and joins, and
    /// optionally its dash array, so CPU drawing matches the vector shapes.
    /// </summary>
    internal static Pen CreatePen(System.Windows.Shapes.Shape shape, bool dashed = false)
    {
        var pen = new Pen(shape.Stroke, shape.StrokeThickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        if (dashed)
        {
            pen.DashStyle = new DashStyle(shape.StrokeDashArray, 0);
        }
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// user32 exports the Ptr entry points only in its 64-bit build, so the wrappers below choose
    /// the variant by IntPtr.Size.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint handle, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint handle, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr64(nint handle, int index, nint newStyle);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong32(nint handle, int index, int newStyle);

    /// <summary>
    /// In a 32-bit process the int style is widened to a pointer on read and narrowed back with
    /// ToInt32 on write.
    /// </summary>
    private static nint GetWindowLongPtr(nint handle, int index) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(handle, index) : new IntPtr(GetWindowLong32(handle, index));

    private static nint SetWindowLongPtr(nint handle, int index, nint newStyle) =>
        IntPtr.Size == 8 ? SetWindowLongPtr64(handle, index, newStyle) : new IntPtr(SetWindowLong32(handle, index, newStyle.ToInt32()));
}
