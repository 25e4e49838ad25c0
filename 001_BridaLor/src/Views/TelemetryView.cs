/*
 * Shows live telemetry snapshots in a WPF panel, along with two diagnostics: how long ago the last
 * packet arrived and how many packets arrive per second. Callers push snapshots through
 * UpdateTelemetry from any thread, and the work is moved onto the UI thread before any state
 * changes. Connected snapshots are counted, and a 250 ms DispatcherTimer turns that count into a
 * rate and refreshes the packet age between arrivals. The timer runs from construction until the
 * control unloads.
 */
using BridaLor.Services;
using BridaLor.Telemetry;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BridaLor.Views
{
    /// <summary>
    /// Displays unified telemetry data regardless of the source game.
    /// </summary>
    public partial class TelemetryView : UserControl
    {
        /// <summary>
        /// Latest snapshot; read by the display methods and the timer tick, and replaced only on
        /// the UI thread.
        /// </summary>
        private UnifiedTelemetryData _currentData;
        private readonly DispatcherTimer _diagnosticsTimer;

        private DateTime _lastPacketUtc;
        private DateTime _rateWindowStartedUtc;
        /// <summary>
        /// Connected packets counted since _rateWindowStartedUtc; the timer tick reads this and
        /// resets it to zero.
        /// </summary>
        private int _packetsInCurrentWindow;
        private double _currentUpdateRate;

        public TelemetryView()
            : this(UnifiedTelemetryData.Disconnected(string.Empty))
        {
        }

        public TelemetryView(UnifiedTelemetryData telemetryData)
        {
            InitializeComponent();

            _currentData = telemetryData;
            _lastPacketUtc = telemetryData.TimestampUtc;
            _rateWindowStartedUtc = DateTime.UtcNow;

            // Ticks keep the packet age advancing even when no packets come in.
            _diagnosticsTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _diagnosticsTimer.Tick += DiagnosticsTimer_Tick;
            _diagnosticsTimer.Start();

            UpdateTelemetry(telemetryData);
            Unloaded += TelemetryView_Unloaded;
        }

        public void UpdateTelemetry(UnifiedTelemetryData data)
        {
            // Calls from other threads are queued onto the dispatcher and re-enter this method, so
            // every field is touched only on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateTelemetry(data)));
                return;
            }

            _currentData = data;
            ProviderValueText.Text = string.IsNullOrWhiteSpace(data.GameName) ? "-" : data.GameName;

            // Disconnected snapshots neither count toward the rate nor move the last-packet time.
            if (data.IsConnected)
            {
                _lastPacketUtc = data.TimestampUtc;
                _packetsInCurrentWindow++;
            }

            UpdateTelemetryDisplay();
        }

        private void UpdateTelemetryDisplay()
        {
            // Without a connection, every value field is reset to a placeholder, so no stale
            // readings stay on screen.
            if (!_currentData.IsConnected)
            {
                TelemetryStatusText.Text = LocalizationService.Get("WaitingForGame");
                TelemetryStatusIndicator.Fill = (Brush)FindResource("ErrorBrush");

                ActiveGameText.Text = "-";
                SpeedValueText.Text = "0.0";
                RpmValueText.Text = "0";
                GearValueText.Text = "-";
                ConnectedValueText.Text = LocalizationService.Get("No");
                OnTrackValueText.Text = "-";
                LastPacketValueText.Text = "-";
                UpdateRateValueText.Text = "0 Hz";

                return;
            }

            TelemetryStatusText.Text = LocalizationService.Get("ReceivingTelemetry");
            TelemetryStatusIndicator.Fill = (Brush)FindResource("SuccessBrush");

            ActiveGameText.Text = string.IsNullOrWhiteSpace(_currentData.GameName)
                ? "-"
                : _currentData.GameName;

            SpeedValueText.Text = _currentData.SpeedKmh.ToString("0.0");
            RpmValueText.Text = _currentData.Rpm.ToString("0");
            GearValueText.Text = GetGearDisplayText(_currentData.Gear);
            ConnectedValueText.Text = LocalizationService.Get("Yes");
            OnTrackValueText.Text = _currentData.IsOnTrack
                ? LocalizationService.Get("Yes")
                : LocalizationService.Get("No");

            UpdateLastPacketDisplay();
        }

        private void DiagnosticsTimer_Tick(object sender, EventArgs e)
        {
            DateTime nowUtc = DateTime.UtcNow;
            double elapsedSeconds = (nowUtc - _rateWindowStartedUtc).TotalSeconds;

            // The window closes on the first tick at or after one second, so it lasts between 1.0
            // and about 1.25 s; for example, 60 packets over 1.2 s gives 50.0 Hz.
            if (elapsedSeconds >= 1.0)
            {
                _currentUpdateRate = _packetsInCurrentWindow / elapsedSeconds;
                _packetsInCurrentWindow = 0;
                _rateWindowStartedUtc = nowUtc;

                UpdateRateValueText.Text = _currentData.IsConnected
                    ? $"{_currentUpdateRate:0.0} Hz"
                    : "0 Hz";
            }

            UpdateLastPacketDisplay();
        }

        private void UpdateLastPacketDisplay()
        {
            if (!_currentData.IsConnected)
            {
                LastPacketValueText.Text = "-";
                return;
            }

            // Clamped at zero in case the packet timestamp is ahead of the local clock.
            double age = Math.Max(0, (DateTime.UtcNow - _lastPacketUtc).TotalMilliseconds);

            // Ages under one second show whole milliseconds; otherwise they show seconds, so 2500
            // ms becomes "2.5 s".
            if (age < 1000)
            {
                LastPacketValueText.Text = $"{age:0} ms";
                return;
            }

            LastPacketValueText.Text = $"{age / 1000.0:0.0} s";
        }

        private static string GetGearDisplayText(int gear)
        {
            // -1 maps to R and 0 to N; any other value, including other negatives, is shown as its
            // number.
            return gear switch
            {
                -1 => "R",
                0 => "N",
                _ => gear.ToString()
            };
        }

        /// <summary>
        /// Stops the timer and removes both handlers so the ticks stop touching this control after
        /// it leaves the tree.
        /// </summary>
        private void TelemetryView_Unloaded(object sender, RoutedEventArgs e)
        {
            _diagnosticsTimer.Stop();
            _diagnosticsTimer.Tick -= DiagnosticsTimer_Tick;
            Unloaded -= TelemetryView_Unloaded;
        }
    }
}
