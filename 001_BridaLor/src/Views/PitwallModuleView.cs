/*
 * Builds and repaints the focused car's parts of a pit-wall view: a lap-history popup, the
 * strategy readout (pace, tire age, fuel, speed, incidents, driver aids) and a pit-stop calculator
 * with its rejoin forecast. The paint methods read the shared model, the current strategy frame
 * and session, and the team-car dictionary, all keyed by the focused car index `_focus`. Pit
 * inputs flow from text boxes through `SavePitInputs` into a new layout record, which is queued
 * for saving and repainted by `PaintPitstop`. `LoadPitPlan` refills the boxes when the track/car
 * key changes, and `_loadingStrategy` stops `SavePitInputs` from saving partly refilled values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using BridaLor.Pitwall;
using Calnevo.Localization;
using DalraTor.Module;
using BridaLor.Vision.Telemetry;

namespace BridaLor.Views
{
    public partial class PitwallModuleView : UserControl
    {
        /// <summary>
        /// Opens a non-modal window listing the focused car's session laps and refreshes it once a
        /// second until the session changes, the car leaves the rows, or the user closes it.
        /// </summary>
        private void OpenLapHistory()
        {
            // Does nothing while locked, after the view is closed, without overview access, or
            // when the focused car is not among the model rows.
            if (!IsUnlocked || _closed || !HasOverviewAccess) return;
            PitwallRow? row = _model.Rows.FirstOrDefault(r => r.CarIdx == _focus);
            if (row == null) return;
            var root = new DockPanel { Margin = new Thickness(16) };
            var note = new LocalTextBlock { Text = "Alle Runden dieser Sitzung. — = vom Simulator nicht verfügbar; keine geschätzten Rundenzeiten.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Silver, Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(note, Dock.Top); root.Children.Add(note);
            // The laps are shown in the reverse of the order `SessionLaps` returns them, copied to
            // an array so the grid binds to a fixed snapshot that each refresh tick replaces.
            var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, Background = new SolidColorBrush(Color.FromRgb(24, 24, 24)), Foreground = Brushes.White, RowBackground = new SolidColorBrush(Color.FromRgb(32, 32, 32)), AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(40, 40, 40)), HeadersVisibility = DataGridHeadersVisibility.Column, ItemsSource = _model.SessionLaps(row.CarIdx).Reverse().ToArray(), BorderThickness = new Thickness(0), GridLinesVisibility = DataGridGridLinesVisibility.Horizontal };
            grid.RowStyle = (Style)Resources[typeof(DataGridRow)];
            grid.CellStyle = (Style)Resources[typeof(DataGridCell)];
            grid.ColumnHeaderStyle = (Style)Resources[typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)];
            // Each tuple holds the header text, the binding path on the lap item and the column
            // width.
            foreach (var column in new[] { ("Runde", "Number", 70d), ("Rundenzeit", "Time", 110d), ("Fahrer", "Driver", 170d), ("Hinweis", "Note", 180d) })
                grid.Columns.Add(new LocalTextColumn { Header = column.Item1, Binding = new Binding(column.Item2), Width = column.Item3 });
            root.Children.Add(grid);
            // `window` and `refresh` are declared before they are assigned so the tick and close
            // lambdas can capture them. The session identity is captured now so a later session
            // change can be detected.
            Window? window = null; DispatcherTimer refresh = null!; string session = _sessionIdentity;
            window = new Window { Owner = Window.GetWindow(this), Title = "#" + row.Number + " · " + ModuleLanguage.Text("Rundenzeiten"), Content = root, Width = 610, Height = 560, MinWidth = 400, MinHeight = 280, Background = new SolidColorBrush(Color.FromRgb(20, 20, 20)), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            ModuleLanguage.RegisterScope(window);
            refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            refresh.Tick += (_, _) => {
                // A new session identity, or the car dropping out of the rows, stops the timer and
                // closes the window. The lookup reuses the original `CarIdx`, not the current
                // focus.
                PitwallRow? currentRow = session == _sessionIdentity ? _model.Rows.FirstOrDefault(r => r.CarIdx == row.CarIdx) : null;
                if (currentRow == null) { refresh.Stop(); window.Close(); return; }
                grid.ItemsSource = _model.SessionLaps(currentRow.CarIdx).Reverse().ToArray();
            };
            // Stopping the timer on `Closed` keeps a user-closed window from being ticked again.
            // The timer starts only after `Show`.
            window.Closed += (_, _) => refresh.Stop(); window.Show(); refresh.Start();
        }
        /// <summary>
        /// Fills the focus panel. Team data shared for the car is the base, the local frame
        /// overrides it for the player's own car, and the fuel, adjustment and option painters run
        /// last.
        /// </summary>
        private void PaintFocusStrategy(PitwallRow? row)
        {
            double pace = _model.AverageLap(_focus, _layout.PaceLaps);
            FocusPace.Text = PitwallModel.LapText(pace);
            _paceLabel.Text = "Ø " + _layout.PaceLaps + " RUNDEN · " + _model.AverageSamples(_focus, _layout.PaceLaps) + " ERFASST";
            _focusBest.Text = row?.Best ?? "—";
            _focusLaps.Text = row?.Laps ?? "—";
            // Tire age needs the car's current track progress from the frame; without it the age
            // stays "—" and tire confirmation is disabled.
            bool currentAge = PitwallPitstop.TryProgress(_strategyFrame, _focus, out double currentProgress);
            double? tireAge = currentAge ? _model.TireLaps(_focus, currentProgress) : null;
            _tireAge.Text = tireAge.HasValue ? tireAge.Value.ToString("0.0") + " Rd. · bestätigt" : "—";
            // Confirming tires also requires a selected row, a live model and a frame that is not
            // delayed playback.
            _confirmTires.IsEnabled = row != null && _model.IsLive && currentAge && !PitwallPlayback.IsDelayed(_strategyFrame);
            // Shared data counts only when the entry for this car number has the same driver, so
            // an entry left by another driver is not shown.
            _hasSharedFocus = row != null && _teamCars.TryGetValue(row.Number, out TeamCarData sharedCar) && sharedCar.Driver == row.Driver;
            // Cleared first so a previously focused car's controls and pit settings cannot carry
            // over.
            _focusControls = null; _focusPitSettings = null;
            if (_hasSharedFocus)
            {
                TeamCarData car = _teamCars[row!.Number];
                // Only finite, non-negative fuel is shown; for example 42.5 gives "42.50 L", and
                // NaN or a negative value gives "—".
                _focusFuel.Text = car.FuelLitres is { } f && float.IsFinite(f) && f >= 0 ? f.ToString("0.00") + " L" : "—";
                _focusSpeed.Text = !float.IsFinite(car.SpeedKph) || car.SpeedKph < 0 ? "—" : car.SpeedKph.ToString("0") + " km/h";
                _focusIncidents.Text = car.Incidents < 0 ? "—" : car.Incidents + "x";
                _focusControls = TeamCarControls.Valid(car.Controls) ? car.Controls : null;
                _focusPitSettings = TeamPitSettings.Valid(car.PitSettings) ? car.PitSettings : null;
            }
            // For the player's own car, when remote pit control can drive, the frame's traction
            // control, ABS, brake bias and pit settings replace shared values. This is skipped in
            // race-control and example modes.
            if (!_raceControl && !_example && row?.CarIdx == (int)_strategyFrame.PlayerCarIdx && PitwallRemotePit.CanDrive(_strategySession, _strategyFrame, DateTime.UtcNow))
            {
                _focusControls = TeamCarControls.Capture(_strategyFrame.TractionControl, _strategyFrame.AbsSetting, _strategyFrame.PitwallBrakeBias);
                _focusPitSettings = TeamPitSettings.Valid(_strategyFrame.PitSettings) ? _strategyFrame.PitSettings : null;
            }
            if (!_raceControl) PaintPitReadback();
            _focusTc.Text = _focusControls?.Tc?.ToString("0.#") ?? "—";
            _focusAbs.Text = _focusControls?.Abs?.ToString("0.#") ?? "—";
            _focusBb.Text = _focusControls?.BrakeBias is { } bb ? bb.ToString("0.0") + " %" : "—";
            // Fuel for the calculation comes from shared data and is replaced by the frame's value
            // when the local driver sits in the focused car.
            float? localFuel = row != null && _teamCars.TryGetValue(row.Number, out TeamCarData shared) ? shared.FuelLitres : null;
            if (!_example && row?.CarIdx == (int)_strategyFrame.PlayerCarIdx && _strategyFrame.LocalIsInCar == true)
            {
                localFuel = _strategyFrame.PitwallFuelLitres;
                _hasSharedFocus = true;
                _focusFuel.Text = localFuel is { } lf ? lf.ToString("0.00") + " L" : "—";
                // The frame gives metres per second; ×3.6 converts, so 50 m/s shows as "180 km/h".
                _focusSpeed.Text = (_strategyFrame.SpeedMetersPerSecond * 3.6f).ToString("0") + " km/h";
                _focusIncidents.Text = _strategyFrame.PlayerIncidentCount + "x";
            }
            PaintFuelCalculation(row, localFuel);
            PaintAdjustments();
            ApplyFocusOptions();
        }
        /// <summary>
        /// Builds the pit calculator. The local `Add` registers each input box in `_pitInputs`
        /// under the key that `LoadPitPlan` and `SavePitInputs` use, so those keys must stay
        /// identical.
        /// </summary>
        private System.Windows.FrameworkElement CreatePitstopWidget()
        {
            var panel = new StackPanel();
            panel.Children.Add(new LocalTextBlock { Text = "PITSTOP-RECHNER", FontSize = 11, Foreground = Brushes.Silver });
            _pitDriver = new LocalTextBlock { Text = "Fahrzeug auswählen", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 5, 0, 8), TextTrimming = TextTrimming.CharacterEllipsis };
            panel.Children.Add(_pitDriver);
            var inputs = new WrapPanel();
            Add("Fuel", "NACHTANKEN · L", "Kraftstoffmenge, die hinzugefügt wird – nicht der gewünschte Tankstand.");
            Add("Rate", "TANKRATE · L/s", "Für das ausgewählte Fahrzeug gemessene Tankrate.");
            Add("Tires", "REIFENWECHSEL · s", "Dauer des geplanten Reifenservices.");
            Add("Overhead", "FESTE STANDZEIT · s", "Zusätzliche Standzeit, z. B. An-/Abkuppeln. 0 ist zulässig.");
            Add("Lane", "BOXENGASSENVERLUST · s", "Netto-Zeitverlust für Einfahrt, Durchfahrt und Ausfahrt gegenüber der Rennlinie – OHNE Standzeit. Nicht die gesamte Boxengassenzeit eintragen.");
            panel.Children.Add(inputs);
            _pitTires = new LocalCheckBox { Content = "Mit Reifenwechsel", Foreground = Brushes.White, Margin = new Thickness(0, 2, 0, 5) };
            _pitParallel = new LocalCheckBox { Content = "Tanken und Reifen parallel", Foreground = Brushes.White, Margin = new Thickness(0, 2, 0, 8), ToolTip = "Nur aktivieren, wenn beide Services bei diesem Fahrzeug gleichzeitig stattfinden." };
            // Any click on the tire box clears parallel service, and any click on the parallel box
            // turns tires on, so parallel service is never left on without a tire change. Each
            // click then saves once.
            _pitTires.Click += (_, _) => { _loadingStrategy = true; _pitParallel.IsChecked = false; _loadingStrategy = false; SavePitInputs(); };
            _pitParallel.Click += (_, _) => { _loadingStrategy = true; _pitTires.IsChecked = true; _loadingStrategy = false; SavePitInputs(); };
            panel.Children.Add(_pitTires);
            panel.Children.Add(_pitParallel);
            _pitTimes = new LocalTextBlock { FontSize = 15, TextWrapping = TextWrapping.Wrap };
            _pitReference = new LocalTextBlock { FontSize = 11, Foreground = Brushes.Silver, Margin = new Thickness(0, 5, 0, 4), TextWrapping = TextWrapping.Wrap };
            _pitTraffic = new LocalTextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(_pitTimes); panel.Children.Add(_pitReference); panel.Children.Add(_pitTraffic);
            panel.Children.Add(new LocalTextBlock { Text = "≈ Prognose bei gleichbleibender Pace. PIT-Punkt = Position nach Zeitverlust im aktuellen Feld, nicht die physische Boxenausfahrt.", FontSize = 10, Foreground = Brushes.Silver, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
            return panel;
            void Add(string key, string label, string tooltip)
            {
                var stack = new StackPanel { Margin = new Thickness(0, 0, 12, 8) };
                stack.Children.Add(new LocalTextBlock { Text = label, FontSize = 10, Foreground = Brushes.Silver });
                // Every keystroke saves and repaints; values out of range become null instead of
                // being rejected.
                var box = new TextBox { Width = 95, ToolTip = tooltip }; box.TextChanged += (_, _) => SavePitInputs(); _pitInputs[key] = box; stack.Children.Add(box); inputs.Children.Add(stack);
            }
        }
        /// <summary>
        /// Keys a pit plan by track cache key, car number, class and model, with an "example|"
        /// prefix so example-mode plans stay apart. Returns "" when the focused driver is unknown.
        /// </summary>
        private string StrategyKey()
        {
            if (!_strategySession.Drivers.TryGetValue(_focus, out VisionDriverInfo? driver)) return "";
            return (_example ? "example|" : "") + _strategySession.TrackCacheKey + "|" + driver.CarNumber + "|" + driver.CarClassId + "|" + driver.CarModel;
        }
        /// <summary>
        /// Refills the inputs only when the key changes, unless forced, so the repaint that follows
        /// each edit does not overwrite what the user is typing. An unknown key loads an empty
        /// default plan.
        /// </summary>
        private void LoadPitPlan(bool force = false)
        {
            if (_raceControl) return;
            string key = StrategyKey();
            if (!force && key == _pitPlanKey) return;
            _pitPlanKey = key; PitwallPitPlan plan = _layout.PitPlans.GetValueOrDefault(key) ?? new PitwallPitPlan();
            _loadingStrategy = true;
            // Values are written in the current culture, for example 2.5 as "2,5" under German
            // settings, and `Read` turns that comma back into a dot.
            foreach ((string field, double? value) in new[] { ("Fuel", plan.FuelLitres), ("Rate", plan.FuelRate), ("Tires", plan.TireSeconds), ("Overhead", plan.OverheadSeconds), ("Lane", plan.LaneLossSeconds) }) _pitInputs[field].Text = value?.ToString("0.###", CultureInfo.CurrentCulture) ?? "";
            _pitTires.IsChecked = plan.ChangeTires; _pitParallel.IsChecked = plan.ParallelService; _loadingStrategy = false;
        }
        private void SavePitInputs()
        {
            double? Read(string key, double min, double max)
            {
                TextBox box = _pitInputs[key];
                // Only digits and one decimal point are accepted after the comma swap, so "-1" or
                // "1.000,5" fail. "2,5" parses to 2.5 and is kept only within [min, max].
                bool valid = double.TryParse(box.Text.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value) && value >= min && value <= max;
                // An empty box keeps the gray border and stores null; only non-empty invalid text
                // turns orange-red.
                box.BorderBrush = valid || box.Text.Length == 0 ? Brushes.Gray : Brushes.OrangeRed;
                return valid ? value : null;
            }
            // Skips saving while inputs are being refilled or when no strategy key exists.
            if (_loadingStrategy || _pitPlanKey.Length == 0) return;
            PitwallPitPlan plan = new() { FuelLitres = Read("Fuel", 0, 300), FuelRate = Read("Rate", 0.01, 50), TireSeconds = Read("Tires", 0, 600), OverheadSeconds = Read("Overhead", 0, 600), LaneLossSeconds = Read("Lane", 0, 600), ChangeTires = _pitTires.IsChecked == true, ParallelService = _pitParallel.IsChecked == true };
            // The dictionary is copied and the layout record replaced with `with`, so the plan map
            // held by the previous layout is not modified.
            var plans = new Dictionary<string, PitwallPitPlan>(_layout.PitPlans) { [_pitPlanKey] = plan };
            _layout = _layout with { PitPlans = plans };
            QueueLayoutSave();
            PaintPitstop();
        }
        /// <summary>
        /// Repaints the calculator and forecast for the focused car. In race-control mode it only
        /// clears the map's rejoin marker.
        /// </summary>
        private void PaintPitstop()
        {
            if (_raceControl) { TrackMap.Rejoin = null; return; }
            LoadPitPlan();
            PitwallRow? row = _model.Rows.FirstOrDefault(r => r.CarIdx == _focus);
            string Seconds(double? v) => v == null ? "—" : v.Value.ToString("0.0") + " s";
            string Nearby(int? id, double? sec) => id != null && _strategySession.Drivers.TryGetValue(id.Value, out VisionDriverInfo? d) ? "#" + d.CarNumber + " · ≈ " + Seconds(sec) : "—";
            _pitDriver.Text = row == null ? "Fahrzeug auswählen" : "#" + row.Number + " · " + row.Driver;
            foreach (TextBox box in _pitInputs.Values) box.IsEnabled = row != null;
            _pitTires.IsEnabled = _pitParallel.IsEnabled = row != null;
            PitwallPitPlan plan = _layout.PitPlans.GetValueOrDefault(_pitPlanKey) ?? new PitwallPitPlan();
            PitwallStopTimes stop = PitwallPitstop.Calculate(plan);
            _pitTimes.Text = "Standzeit: ohne Reifen " + Seconds(stop.WithoutTires) + " · mit Reifen " + Seconds(stop.WithTires) + "\nGesamtverlust" + (plan.ChangeTires ? " mit Reifen: " : " ohne Reifen: ") + Seconds(stop.LossSeconds);
            double reference = _model.AverageLap(_focus, _layout.PaceLaps);
            string referenceKind = "Ø " + _layout.PaceLaps + " Rd.";
            // Lap reference fallback: the pace average first, then the frame's last lap for the
            // focused index, then the driver's estimated lap time, each used only if the one
            // before is not a valid lap.
            if (!PitwallModel.ValidLap(reference) && _strategySession.Drivers.TryGetValue(_focus, out VisionDriverInfo? driver))
            {
                float[]? laps = _strategyFrame.LastLapTime;
                reference = laps != null && _focus >= 0 && _focus < laps.Length ? laps[_focus] : double.NaN;
                referenceKind = "letzte Runde";
                if (!PitwallModel.ValidLap(reference)) { reference = driver.EstimatedLapTimeSeconds; referenceKind = "geschätzte Referenz"; }
            }
            // A rejoin forecast is computed only while the model is live; it uses the stop's total
            // loss and the chosen reference.
            PitwallRejoin? rejoin = _model.IsLive ? PitwallPitstop.Predict(_strategySession, _strategyFrame, _focus, stop.LossSeconds, reference, DateTime.UtcNow) : null;
            // The map shows the forecast only while the "Focus" widget is enabled.
            TrackMap.Rejoin = WidgetEnabled("Focus") ? rejoin : null;
            _pitReference.Text = "Rundenreferenz: " + PitwallModel.LapText(reference) + " · " + referenceKind;
            _pitTraffic.Foreground = rejoin?.Traffic == true ? Brushes.Orange : Brushes.White;
            // With no forecast the text tells which input is missing, parameters or
            // position/reference; otherwise it reports traffic within about 3 s, an incomplete
            // view, and the nearest cars ahead and behind.
            _pitTraffic.Text = rejoin == null ? (stop.LossSeconds == null ? "Parameter eintragen, um die Prognose zu berechnen." : "Prognose benötigt aktuelle Streckenposition außerhalb der Box und eine Rundenreferenz.") : (rejoin.Traffic ? "VERKEHR INNERHALB ≈ 3 s" : "Kein erkanntes Fahrzeug innerhalb ≈ 3 s") + (rejoin.Incomplete ? " · Sichtfeld unvollständig" : "") + "\nDavor: " + Nearby(rejoin.AheadCar, rejoin.AheadSeconds) + "   Dahinter: " + Nearby(rejoin.BehindCar, rejoin.BehindSeconds);
            TrackMap.InvalidateVisual(); PaintRemotePit();
        }
        /// <summary>
        /// Clears `_video` before removing and disposing the element, so a second call returns at
        /// the null check.
        /// </summary>
        private void StopVideo()
        {
            FrameworkElement? v = _video; _video = null;
            if (v == null) return;
            _videoHost.Children.Remove(v);
            ((IDisposable)v).Dispose();
        }
    }
}
