/*
 * Draws the live race track map and lets the user drag race-control widgets around a scaled
 * workspace, keeping each widget's position in the race-control layout. RenderLiveTrackMap
 * rebuilds the whole map canvas from the last race snapshot, the active track map and recent
 * incidents, and clicking a car marker changes the selection and redraws it. Widget moves use
 * shared drag fields: a preview mouse-down starts a move only while the edit toggle is checked,
 * moves write unscaled offsets into the layout, and mouse-up ends the move, clamps every widget
 * and calls SaveWorkspace. Offsets are stored unscaled and multiplied by _raceWorkspaceScale
 * whenever they are placed on the canvas.
 */
using Calnevo.Localization;
using DalraTor;
using SVappsLAB.iRacingTelemetrySDK;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalraTor
{
    public partial class BroadcastWorkspace : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Rebuilds every element of the map on each call, so nothing drawn earlier survives; the
        /// car-marker click handler calls it again to redraw the selection outline.
        /// </summary>
        private void RenderLiveTrackMap()
        {
            // Below 20 pixels in either direction the canvas has not been laid out to a usable
            // size, so nothing is drawn and the previous children stay.
            if (LiveTrackCanvas == null || _lastRaceSnapshot == null || LiveTrackCanvas.ActualWidth < 20 || LiveTrackCanvas.ActualHeight < 20)
                return;

            LiveTrackCanvas.Children.Clear();
            var viewportWidth = LiveTrackCanvas.ActualWidth;
            var viewportHeight = LiveTrackCanvas.ActualHeight;
            // The base size is fixed the first time a drawable size is seen, and this method never
            // recomputes it after that, so zoom always scales the same square. Example: a 600 by
            // 400 viewport gives Max(220, 400 * 0.94) = 376.
            if (_mapBaseWidth <= 0.0 || _mapBaseHeight <= 0.0)
            {
                var baseSize = Math.Max(220.0, Math.Min(viewportWidth, viewportHeight) * 0.94);
                _mapBaseWidth = baseSize;
                _mapBaseHeight = baseSize;
            }

            var mapWidth = _mapBaseWidth * _mapZoom;
            var mapHeight = _mapBaseHeight * _mapZoom;
            // Centres the zoomed map in the viewport; the origin goes negative when the map is
            // larger. Example: base 376 at zoom 1.5 gives 564, so originX = (600 - 564) / 2 = 18
            // and originY = (400 - 564) / 2 = -82.
            var originX = (viewportWidth - mapWidth) / 2.0;
            var originY = (viewportHeight - mapHeight) / 2.0;
            var trackMap = new TrackMapScope { originX = originX, originY = originY, mapWidth = mapWidth, mapHeight = mapHeight, workspace = this };
            // Local shorthands that route every map-to-screen conversion and polyline build
            // through the same TrackMapScope, so all layers share one origin and size.
            double ScreenX(double x) => trackMap.MapX(x);
            double ScreenY(double y) => trackMap.MapY(y);
            System.Windows.Shapes.Polyline Poly(IReadOnlyList<MapPoint> points, Brush stroke, double thickness, DoubleCollection? dashes) => trackMap.CreatePolyline(points, stroke, thickness, dashes);

            // Without an active track map, a 181-point circle of radius 0.37 around (0.5, 0.5)
            // stands in; steps are 2 degrees, so points 0 and 180 coincide and the loop closes.
            var map = _activeTrackMap ?? new RaceTrackMap
            {
                Points = Enumerable.Range(0, 181).Select(i => new MapPoint(0.5 + Math.Cos(i * Math.PI / 90) * .37, 0.5 + Math.Sin(i * Math.PI / 90) * .37)).ToArray()
            };

            // The background, grid and terrain polygons go straight onto LiveTrackCanvas, so
            // panning does not move them.
            LiveTrackCanvas.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 20, 20));
            // Faint grid lines every 44 pixels across the full viewport, independent of zoom.
            for (double x = 0; x < viewportWidth; x += 44)
                LiveTrackCanvas.Children.Add(new System.Windows.Shapes.Line { X1 = x, Y1 = 0, X2 = x, Y2 = viewportHeight, Stroke = new SolidColorBrush(System.Windows.Media.Color.FromArgb(22, 190, 190, 180)), StrokeThickness = 1 });
            for (double y = 0; y < viewportHeight; y += 44)
                LiveTrackCanvas.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = y, X2 = viewportWidth, Y2 = y, Stroke = new SolidColorBrush(System.Windows.Media.Color.FromArgb(22, 190, 190, 180)), StrokeThickness = 1 });

            LiveTrackCanvas.Children.Add(new System.Windows.Shapes.Polygon
            {
                Points = new PointCollection { new Point(0, viewportHeight * .72), new Point(viewportWidth * .28, viewportHeight * .58), new Point(viewportWidth * .47, viewportHeight), new Point(0, viewportHeight) },
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(65, 47, 49, 42))
            });
            LiveTrackCanvas.Children.Add(new System.Windows.Shapes.Polygon
            {
                Points = new PointCollection { new Point(viewportWidth * .68, 0), new Point(viewportWidth, 0), new Point(viewportWidth, viewportHeight * .42), new Point(viewportWidth * .82, viewportHeight * .31) },
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(55, 48, 45, 36))
            });

            // Everything tied to the track goes on this layer, whose TranslateTransform applies
            // the pan offsets to the track, markers and incidents together.
            _trackMapLayer = new Canvas
            {
                Width = viewportWidth,
                Height = viewportHeight,
                RenderTransform = new TranslateTransform(_mapPanX, _mapPanY),
                IsHitTestVisible = true
            };
            LiveTrackCanvas.Children.Add(_trackMapLayer);

            // The same points are stroked five times, widest first, so each narrower stroke sits
            // on top of the one before and the result reads as edges around a track surface.
            _trackMapLayer.Children.Add(Poly(map.Points, new SolidColorBrush(System.Windows.Media.Color.FromArgb(145, 0, 0, 0)), 10, null));
            _trackMapLayer.Children.Add(Poly(map.Points, new SolidColorBrush(System.Windows.Media.Color.FromRgb(68, 58, 38)), 8, null));
            _trackMapLayer.Children.Add(Poly(map.Points, new SolidColorBrush(System.Windows.Media.Color.FromRgb(91, 91, 89)), 5.5, null));
            _trackMapLayer.Children.Add(Poly(map.Points, new SolidColorBrush(System.Windows.Media.Color.FromRgb(29, 29, 29)), 3.5, null));
            _trackMapLayer.Children.Add(Poly(map.Points, new SolidColorBrush(System.Windows.Media.Color.FromArgb(38, 255, 255, 255)), .6, null));
            // The pit lane is drawn only when it has at least two points, the minimum for a line.
            if (map.PitPoints.Count > 1)
            {
                _trackMapLayer.Children.Add(Poly(map.PitPoints, new SolidColorBrush(System.Windows.Media.Color.FromRgb(68, 58, 38)), 5, null));
                _trackMapLayer.Children.Add(Poly(map.PitPoints, new SolidColorBrush(System.Windows.Media.Color.FromRgb(91, 91, 89)), 3.5, null));
                _trackMapLayer.Children.Add(Poly(map.PitPoints, new SolidColorBrush(System.Windows.Media.Color.FromRgb(32, 32, 32)), 2, null));
            }

            // The direction of travel at the finish comes from a point 0.004 behind it; the normal
            // (-dy, dx) / len gives the crossing direction, and len is floored at 0.0001 so
            // coincident points cannot divide by zero.
            var finish = map.At(map.FinishPercent);
            var before = map.At(map.FinishPercent - 0.004);
            var dx = finish.X - before.X; var dy = finish.Y - before.Y; var len = Math.Max(.0001, Math.Sqrt(dx * dx + dy * dy)); var nx = -dy / len; var ny = dx / len;
            // The dashed finish line runs 0.018 map units to each side of the finish point along
            // that normal.
            var finishLine = new System.Windows.Shapes.Line { X1 = ScreenX(finish.X - nx * .018), Y1 = ScreenY(finish.Y - ny * .018), X2 = ScreenX(finish.X + nx * .018), Y2 = ScreenY(finish.Y + ny * .018), Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 1, 1 } };
            _trackMapLayer.Children.Add(finishLine);

            // The turn count from the snapshot is clamped to 0..40 before markers are requested.
            foreach (var marker in map.TurnMarkers(Math.Clamp(_lastRaceSnapshot.TrackTurnCount, 0, 40)))
            {
                var numberBlock = new LocalTextBlock
                {
                    Text = marker.Item1.ToString(),
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(242, 242, 244)),
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 3, ShadowDepth = 0, Opacity = 1 }
                };
                // The offsets of 4 and 6 pixels shift the number label up and left so it sits
                // roughly over the marker point.
                Canvas.SetLeft(numberBlock, ScreenX(marker.Item2.X) - 4);
                Canvas.SetTop(numberBlock, ScreenY(marker.Item2.Y) - 6);
                _trackMapLayer.Children.Add(numberBlock);
            }

            // Only incidents with a positive lap distance and younger than ten minutes are shown.
            foreach (var incident in _state.Incidents.Where(i => i.LapDistance > 0 && DateTime.Now - i.Time < TimeSpan.FromMinutes(10)))
            {
                // Opacity fades linearly with age and is floored at 0.12: an incident 5 minutes
                // old gives 1 - 0.5 = 0.5, and one 9.5 minutes old gives 0.05, which is raised to
                // 0.12.
                var p = map.At(incident.LapDistance); var age = Math.Clamp(1 - (DateTime.Now - incident.Time).TotalMinutes / 10, .12, 1);
                var flag = new System.Windows.Shapes.Ellipse { Width = 18, Height = 18, Stroke = System.Windows.Media.Brushes.Red, StrokeThickness = 3, Opacity = age, IsHitTestVisible = false };
                Canvas.SetLeft(flag, ScreenX(p.X) - 9); Canvas.SetTop(flag, ScreenY(p.Y) - 9); _trackMapLayer.Children.Add(flag);
            }

            foreach (var car in _lastRaceSnapshot.Cars)
            {
                // Selection is matched by CarIdx, not by object reference, so a car stays selected
                // across snapshots.
                var p = map.At(car.LapDistance); var selected = _raceContext.SelectedCar?.CarIdx == car.CarIdx;
                // Pit-road cars are filled goldenrod and the rest red; the selected car gets a
                // 3-pixel white outline, the leader a 3-pixel green one, and all others a 1-pixel
                // white one.
                var marker = new Border
                {
                    Width = 23,
                    Height = 23,
                    CornerRadius = new CornerRadius(12),
                    Background = car.OnPitRoad ? System.Windows.Media.Brushes.Goldenrod : new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 0, 0)),
                    BorderBrush = selected ? System.Windows.Media.Brushes.White : car.Position == 1 ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(79, 221, 142)) : System.Windows.Media.Brushes.White,
                    BorderThickness = new Thickness(selected || car.Position == 1 ? 3 : 1),
                    ToolTip = $"#{car.Number} {car.Driver}",
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                marker.Child = new LocalTextBlock { Text = car.Number, Foreground = System.Windows.Media.Brushes.White, FontSize = 9, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                // The handler captures this snapshot's car object, updates the selection,
                // refreshes monitoring without resetting the secondary view, then redraws so the
                // outline moves; marking the event handled keeps it from bubbling further.
                marker.MouseLeftButtonDown += (_, e) => { _raceContext.SelectedCar = car; _raceContext.SelectionSource = car.CarIdx; RefreshMonitoring(resetSecondary: false); RenderLiveTrackMap(); e.Handled = true; };
                // Half of the 23-pixel marker size, so the marker is centred on the car's map
                // point.
                Canvas.SetLeft(marker, ScreenX(p.X) - 11.5); Canvas.SetTop(marker, ScreenY(p.Y) - 11.5); _trackMapLayer.Children.Add(marker);
            }
        }

        /// <summary>
        /// Negative input shows as zero. Example: 3725 seconds formats as 01:02:05.
        /// </summary>
        private static string FormatClock(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"hh\:mm\:ss");
        /// <summary>
        /// The messages widget is taken to be the grandparent of IncidentGrid; if the parent is not
        /// a FrameworkElement the result is null and callers skip the messages widget.
        /// </summary>
        private FrameworkElement? MessagesWidgetContainer => IncidentGrid.Parent as FrameworkElement is { } header ? header.Parent as FrameworkElement : null;

        /// <summary>
        /// Each widget is paired with the same tag used by the offset methods, so the tag strings
        /// must match those in GetRaceWidgetOffset and SetRaceWidgetOffset.
        /// </summary>
        private void InstallRaceResizeHandles()
        {
            AddRaceResizeHandle(TrackMapWidget, "Track");
            AddRaceResizeHandle(IncidentReviewWidget, "Review");
            AddRaceResizeHandle(DecisionWidget, "Decision");
            AddRaceResizeHandle(TimingWidget, "Timing");
            AddRaceResizeHandle(SafetyCarWidget, "SafetyCar");
            AddRaceResizeHandle(FlagsWidget, "Flags");
            foreach (var pair in _advancedWidgets) AddRaceResizeHandle(pair.Value, pair.Key);
            if (MessagesWidgetContainer is Panel messages) AddRaceResizeHandle(messages, "Messages");
        }

        private void InstallRaceMoveBehavior()
        {
            AddRaceMoveBehavior(TrackMapWidget, "Track");
            AddRaceMoveBehavior(IncidentReviewWidget, "Review");
            AddRaceMoveBehavior(DecisionWidget, "Decision");
            AddRaceMoveBehavior(TimingWidget, "Timing");
            AddRaceMoveBehavior(SafetyCarWidget, "SafetyCar");
            AddRaceMoveBehavior(FlagsWidget, "Flags");
            foreach (var pair in _advancedWidgets) AddRaceMoveBehavior(pair.Value, pair.Key);
            if (MessagesWidgetContainer != null) AddRaceMoveBehavior(MessagesWidgetContainer, "Messages");
        }

        /// <summary>
        /// Every widget subscribes to the same move and end handlers; they work on the shared
        /// _movingRaceWidget fields, so only one widget moves at a time. If capture is lost some
        /// other way, the LostMouseCapture handler clears the move state.
        /// </summary>
        private void AddRaceMoveBehavior(FrameworkElement widget, string tag)
        {
            widget.PreviewMouseLeftButtonDown += (_, e) => BeginRaceWidgetMove(widget, tag, e);
            widget.PreviewMouseMove += RaceWidgetMove;
            widget.PreviewMouseLeftButtonUp += EndRaceWidgetMove;
            widget.LostMouseCapture += (_, _) => { if (ReferenceEquals(_movingRaceWidget, widget)) _movingRaceWidget = null; };
        }

        private void BeginRaceWidgetMove(FrameworkElement widget, string tag, MouseButtonEventArgs e)
        {
            // Preview events tunnel before the child controls see them, so clicks on interactive
            // children are let through here instead of starting a drag.
            if (!EditRaceLayoutToggle.IsChecked.GetValueOrDefault() || e.OriginalSource is not DependencyObject source || IsInteractiveRaceElement(source, widget)) return;
            (_movingRaceOriginX, _movingRaceOriginY) = GetRaceWidgetOffset(tag);
            _movingRaceWidget = widget;
            _movingRaceWidgetTag = tag;
            _movingRacePointerStart = e.GetPosition(RaceWidgetGrid);
            // Each drag raises the shared Z counter, so the widget last grabbed is drawn above the
            // others.
            Panel.SetZIndex(widget, ++_raceWidgetZ);
            // Mouse capture keeps move and button-up events coming to this widget even when the
            // pointer leaves it.
            widget.CaptureMouse();
            widget.Cursor = System.Windows.Input.Cursors.SizeAll;
            e.Handled = true;
        }

        /// <summary>
        /// Walks from the clicked element up to the widget, using visual parents for visuals and
        /// logical parents for anything else, such as text content elements. It returns true on
        /// reaching a button, text box, selector, thumb, scroll bar or grid cell, and false at the
        /// widget itself or the tree root.
        /// </summary>
        private static bool IsInteractiveRaceElement(DependencyObject source, DependencyObject stop)
        {
            for (DependencyObject? item = source; item != null && !ReferenceEquals(item, stop); item = item is Visual || item is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(item) : LogicalTreeHelper.GetParent(item))
            {
                if (item is System.Windows.Controls.Primitives.ButtonBase || item is System.Windows.Controls.Primitives.TextBoxBase || item is System.Windows.Controls.Primitives.Selector || item is System.Windows.Controls.Primitives.Thumb || item is System.Windows.Controls.Primitives.ScrollBar || item is DataGridCell) return true;
            }
            return false;
        }

        private void RaceWidgetMove(object sender, MouseEventArgs e)
        {
            if (_movingRaceWidget == null || e.LeftButton != MouseButtonState.Pressed) return;
            var current = e.GetPosition(RaceWidgetGrid);
            // Pointer movement is in scaled screen pixels, so it is divided by the workspace scale
            // to get unscaled layout units. Example: at scale 0.8, an 80-pixel drag adds 100 to
            // the offset.
            var x = _movingRaceOriginX + (current.X - _movingRacePointerStart.X) / _raceWorkspaceScale;
            var y = _movingRaceOriginY + (current.Y - _movingRacePointerStart.Y) / _raceWorkspaceScale;
            // The grid size is converted to unscaled units before subtracting the widget's
            // unscaled size. Example: a 1000-pixel grid at scale 0.8 is 1250 units, so a 400-wide
            // widget can reach x = 850. Max(0, ...) pins a widget larger than the area at 0.
            x = Math.Clamp(x, 0, Math.Max(0, RaceWidgetGrid.ActualWidth / _raceWorkspaceScale - _movingRaceWidget.ActualWidth));
            y = Math.Clamp(y, 0, Math.Max(0, RaceWidgetGrid.ActualHeight / _raceWorkspaceScale - _movingRaceWidget.ActualHeight));
            SetRaceWidgetOffset(_movingRaceWidgetTag, x, y);
            Canvas.SetLeft(_movingRaceWidget, x * _raceWorkspaceScale);
            Canvas.SetTop(_movingRaceWidget, y * _raceWorkspaceScale);
            e.Handled = true;
        }

        /// <summary>
        /// Runs on every widget's button-up but does nothing unless a move is active.
        /// </summary>
        private void EndRaceWidgetMove(object sender, MouseButtonEventArgs e)
        {
            if (_movingRaceWidget == null) return;
            _movingRaceWidget.Cursor = System.Windows.Input.Cursors.Arrow;
            _movingRaceWidget.ReleaseMouseCapture();
            _movingRaceWidget = null;
            // All widgets are clamped again and the workspace is saved only when a drag ends, not
            // on each mouse move.
            ConstrainRaceWidgetsToWorkspace();
            SaveWorkspace(false);
            e.Handled = true;
        }

        /// <summary>
        /// Advanced widgets are looked up first, so an advanced tag equal to a built-in name takes
        /// that entry; unknown tags read as (0, 0).
        /// </summary>
        private (double X, double Y) GetRaceWidgetOffset(string tag)
        {
            var layout = _state.RaceControlLayout;
            if (layout.AdvancedWidgets.TryGetValue(tag, out var advanced))
                return (advanced.X, advanced.Y);
            return tag switch
            {
                "Track" => (layout.TrackX, layout.TrackY),
                "Review" => (layout.ReviewX, layout.ReviewY),
                "Decision" => (layout.DecisionX, layout.DecisionY),
                "Messages" => (layout.MessagesX, layout.MessagesY),
                "Timing" => (layout.TimingX, layout.TimingY),
                "SafetyCar" => (layout.SafetyCarX, layout.SafetyCarY),
                "Flags" => (layout.FlagsX, layout.FlagsY),
                _ => (0, 0)
            };
        }

        /// <summary>
        /// Writes into the same layout object that GetRaceWidgetOffset reads from; a tag that
        /// matches neither an advanced widget nor a built-in case is ignored.
        /// </summary>
        private void SetRaceWidgetOffset(string tag, double x, double y)
        {
            var layout = _state.RaceControlLayout;
            if (layout.AdvancedWidgets.TryGetValue(tag, out var advanced))
            {
                advanced.X = x;
                advanced.Y = y;
                return;
            }
            switch (tag)
            {
                case "Track": layout.TrackX = x; layout.TrackY = y; break;
                case "Review": layout.ReviewX = x; layout.ReviewY = y; break;
                case "Decision": layout.DecisionX = x; layout.DecisionY = y; break;
                case "Messages": layout.MessagesX = x; layout.MessagesY = y; break;
                case "Timing": layout.TimingX = x; layout.TimingY = y; break;
                case "SafetyCar": layout.SafetyCarX = x; layout.SafetyCarY = y; break;
                case "Flags": layout.FlagsX = x; layout.FlagsY = y; break;
            }
        }

        private void ApplyRaceWidgetOffsets()
        {
            ApplyOffset(TrackMapWidget, "Track");
            ApplyOffset(IncidentReviewWidget, "Review");
            ApplyOffset(DecisionWidget, "Decision");
            ApplyOffset(TimingWidget, "Timing");
            ApplyOffset(SafetyCarWidget, "SafetyCar");
            ApplyOffset(FlagsWidget, "Flags");
            foreach (var pair in _advancedWidgets) ApplyOffset(pair.Value, pair.Key);
            if (MessagesWidgetContainer is FrameworkElement messages) ApplyOffset(messages, "Messages");
            // The final clamp is queued on the dispatcher rather than run inline, so it happens
            // after this method returns.
            Dispatcher.BeginInvoke(new Action(ConstrainRaceWidgetsToWorkspace));
        }

        private void ApplyOffset(FrameworkElement widget, string tag)
        {
            var (x, y) = GetRaceWidgetOffset(tag);
            // The scale is applied as a render transform from the top-left corner, so ActualWidth
            // and ActualHeight stay unscaled. Only the canvas position is multiplied: an offset of
            // 200 at scale 0.75 gives Left = 150.
            widget.RenderTransform = new System.Windows.Media.ScaleTransform(_raceWorkspaceScale, _raceWorkspaceScale);
            widget.RenderTransformOrigin = new Point(0, 0);
            Canvas.SetLeft(widget, x * _raceWorkspaceScale);
            Canvas.SetTop(widget, y * _raceWorkspaceScale);
        }

        private void ConstrainRaceWidgetsToWorkspace()
        {
            // Before the grid has a size, the clamp bounds would be meaningless, so nothing is
            // moved.
            if (RaceWidgetGrid.ActualWidth <= 0 || RaceWidgetGrid.ActualHeight <= 0) return;
            ConstrainRaceWidget(TrackMapWidget, "Track");
            ConstrainRaceWidget(IncidentReviewWidget, "Review");
            ConstrainRaceWidget(DecisionWidget, "Decision");
            ConstrainRaceWidget(TimingWidget, "Timing");
            ConstrainRaceWidget(SafetyCarWidget, "SafetyCar");
            ConstrainRaceWidget(FlagsWidget, "Flags");
            foreach (var pair in _advancedWidgets) ConstrainRaceWidget(pair.Value, pair.Key);
            if (MessagesWidgetContainer is FrameworkElement messages) ConstrainRaceWidget(messages, "Messages");
        }

        /// <summary>
        /// Hidden or unmeasured widgets are skipped. The clamped position is applied only to the
        /// canvas and is not written back to the layout, so the stored offset keeps its original
        /// value.
        /// </summary>
        private void ConstrainRaceWidget(FrameworkElement widget, string tag)
        {
            if (widget.Visibility != Visibility.Visible || widget.ActualWidth <= 0 || widget.ActualHeight <= 0) return;
            var (rawX, rawY) = GetRaceWidgetOffset(tag);
            var x = Math.Clamp(rawX, 0, Math.Max(0, RaceWidgetGrid.ActualWidth / _raceWorkspaceScale - widget.ActualWidth));
            var y = Math.Clamp(rawY, 0, Math.Max(0, RaceWidgetGrid.ActualHeight / _raceWorkspaceScale - widget.ActualHeight));
            Canvas.SetLeft(widget, x * _raceWorkspaceScale);
            Canvas.SetTop(widget, y * _raceWorkspaceScale);
        }
    }
}
