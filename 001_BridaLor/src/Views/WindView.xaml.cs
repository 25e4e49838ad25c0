/*
 * Shows the wind device's connection details, live speed, requested and actual fan output, and
 * lets the user edit static and speed-based wind settings, ignition power, hotkey bindings and fan
 * tests. Loaded subscribes to controller and hotkey events and fills the controls from the
 * controller's live settings object. Each edit writes into that object and usually saves at once;
 * Unloaded commits whatever is still in the text boxes, cancels any pending binding capture and
 * unsubscribes. Events raised on other threads are re-posted to the dispatcher before controls are
 * touched. The last telemetry snapshot is kept so the requested output can be recomputed after any
 * settings change.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BridaLor.Models;
using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Telemetry;
using BridaLor.Wind;

namespace BridaLor.Views
{
    /// <summary>
    /// Configuration and status view for the Calnevo Wind device.
    /// </summary>
    public partial class WindView : UserControl
    {
        private readonly WindController _windController;
        private readonly SettingsService _settingsService = new();
        private readonly GlobalInputService _globalInputService;
        private readonly WindHotkeyService _windHotkeyService;
        private ConnectedDevice? _windDevice;
        /// <summary>
        /// Starts true so CommitSettings and every change handler guarded by it do nothing until
        /// LoadCurrentSettings has filled the controls; otherwise the values set while loading
        /// would be written straight back into settings.
        /// </summary>
        private bool _isLoading = true;
        /// <summary>
        /// Records whether the global input service is suspended for a capture, so
        /// CancelBindingAssignment resumes it only when a suspend is actually outstanding.
        /// </summary>
        private bool _isBindingAssignmentActive;
        /// <summary>
        /// Non-null only while a binding capture is awaited; cancelling it ends that wait.
        /// </summary>
        private CancellationTokenSource? _bindingCancellationTokenSource;
        /// <summary>
        /// Last telemetry snapshot received, reused by the settings handlers to refresh the live
        /// speed and requested-output text without waiting for new data.
        /// </summary>
        private UnifiedTelemetryData _telemetryData = UnifiedTelemetryData.Disconnected();

        /// <summary>
        /// Selects which of the three static-wind bindings a capture or clear applies to.
        /// </summary>
        private enum WindBindingTarget { Toggle, Increase, Decrease }
public WindView(
            WindController windController,
            GlobalInputService globalInputService,
            WindHotkeyService windHotkeyService,
            ConnectedDevice? windDevice,
            UnifiedTelemetryData telemetryData)
        {
            // All three services are required; the device may be null, and a null telemetry
            // snapshot falls back to the disconnected one.
            _windController = windController ?? throw new ArgumentNullException(nameof(windController));
            _globalInputService = globalInputService ?? throw new ArgumentNullException(nameof(globalInputService));
            _windHotkeyService = windHotkeyService ?? throw new ArgumentNullException(nameof(windHotkeyService));
            _windDevice = windDevice;
            _telemetryData = telemetryData ?? UnifiedTelemetryData.Disconnected();
            InitializeComponent();

            Loaded += WindView_Loaded;
            Unloaded += WindView_Unloaded;
        }

        /// <summary>
        /// The controller's own settings instance, not a copy made here, so every assignment
        /// through this property changes the controller's settings directly and SaveSettings
        /// persists them.
        /// </summary>
        private WindSettings Settings => _windController.Settings;

        private void WindView_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscriptions are made on Loaded rather than in the constructor so they are paired
            // with the removals in Unloaded.
            _windController.OutputChanged += WindController_OutputChanged;
            _windController.StaticWindStateChanged += WindController_StaticWindStateChanged;
            _windHotkeyService.StateChanged += WindHotkeyService_StateChanged;

            LoadCurrentSettings();
            UpdateDeviceInformation();
            UpdateTelemetry(_telemetryData);
            UpdateOutput(_windController.CurrentOutput);
            // Runs after the controls are filled, so the binding text already reflects the stored
            // bindings when the hotkey service reloads them.
            _windHotkeyService.RefreshBindings();
        }

        private void WindView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Commit comes first, while the controls still hold the user's last edits, then any
            // capture in progress is cancelled so global input is resumed.
            CommitSettings();
            CancelBindingAssignment();

            _windController.OutputChanged -= WindController_OutputChanged;
            _windController.StaticWindStateChanged -= WindController_StaticWindStateChanged;
            _windHotkeyService.StateChanged -= WindHotkeyService_StateChanged;

            // Removing these handlers means that after its first unload this instance no longer
            // reacts to Loaded or Unloaded.
            Loaded -= WindView_Loaded;
            Unloaded -= WindView_Unloaded;
        }

        private void WindHotkeyService_StateChanged()
        {
            // The hotkey service may raise this on a non-UI thread, so the call re-posts itself to
            // the dispatcher and returns.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(WindHotkeyService_StateChanged));
                return;
            }

            // _isLoading is false here, so if the value differs the slider's ValueChanged handler
            // also runs and passes the rounded value to SetStaticPower.
            StaticPowerSlider.Value = Settings.StaticPower;
            StaticPowerValueText.Text = $"{Settings.StaticPower} %";
            UpdateStaticToggleButton(_windController.StaticWindEnabled);
            UpdateTelemetry(_telemetryData);
        }

        /// <summary>
        /// Pushes text-box values that are not yet in settings into them and saves; before the
        /// first load completes it does nothing.
        /// </summary>
        public void CommitSettings()
        {
            if (_isLoading)
            {
                return;
            }

            ApplyStaticSettingsFromControls();
            ApplySpeedBasedSettingsFromControls();
            _windController.SaveSettings();
        }

        /// <summary>
        /// Unlike UpdateTelemetry it does not marshal to the dispatcher, so it must be called on
        /// the UI thread.
        /// </summary>
        public void SetDevice(ConnectedDevice? windDevice)
        {
            _windDevice = windDevice;
            UpdateDeviceInformation();
        }

        /// <summary>
        /// Computes the output the current settings would request: speed-based mode with a
        /// connected feed uses WindCalculator, static mode uses StaticPower only while static wind
        /// is on, and every other case shows 0. The snapshot is stored before the thread check so
        /// the field is current even when the UI update is deferred.
        /// </summary>
        public void UpdateTelemetry(UnifiedTelemetryData telemetryData)
        {
            if (telemetryData is null)
            {
                return;
            }

            _telemetryData = telemetryData;

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateTelemetry(telemetryData)));
                return;
            }

            if (LiveSpeedText is null)
            {
                return;
            }

            // The "0.0" format shows one decimal, so 57.26 appears as "57.3 km/h".
            LiveSpeedText.Text = $"{telemetryData.SpeedKmh:0.0} km/h";

            int requestedPower = 0;

            if (Settings.Mode == WindMode.SpeedBased && telemetryData.IsConnected)
            {
                requestedPower = WindCalculator.CalculateSpeedBasedPower(
                    telemetryData.SpeedKmh,
                    Settings);
            }
            else if (Settings.Mode == WindMode.Static && _windController.StaticWindEnabled)
            {
                // Example: static mode, static wind on and StaticPower 40 gives "40 %"; with
                // static wind off the same settings give "0 %".
                requestedPower = Settings.StaticPower;
            }

            // Ignition settings do not enter this value, and it can differ from the left and right
            // outputs, which come from the controller through UpdateOutput.
            RequestedOutputText.Text = $"{requestedPower} %";
        }

        /// <summary>
        /// The controller may raise this off the UI thread; the dispatcher path calls UpdateOutput
        /// directly with the captured output.
        /// </summary>
        private void WindController_OutputChanged(WindOutput output)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateOutput(output)));
                return;
            }

            UpdateOutput(output);
        }

        private void WindController_StaticWindStateChanged(bool enabled)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateStaticToggleButton(enabled)));
                return;
            }

            UpdateStaticToggleButton(enabled);
        }

        /// <summary>
        /// Shows the controller's actual per-side output; returns silently if the text blocks are
        /// not available.
        /// </summary>
        private void UpdateOutput(WindOutput output)
        {
            if (LeftOutputText is null || RightOutputText is null)
            {
                return;
            }

            LeftOutputText.Text = $"{output.LeftPower} %";
            RightOutputText.Text = $"{output.RightPower} %";
        }

        private void UpdateDeviceInformation()
        {
            if (DeviceStatusText is null ||
                DeviceStatusIndicator is null ||
                ModelValueText is null ||
                FirmwareValueText is null ||
                HardwareValueText is null ||
                SerialValueText is null)
            {
                return;
            }

            // A missing device counts as disconnected, and each detail below then shows "-"
            // through GetDisplayValue.
            bool connected = _windDevice?.IsConnected ?? false;

            DeviceStatusText.Text = LocalizationService.Get(
                connected
                    ? "Connected"
                    : "NotConnected");

            DeviceStatusIndicator.Fill = connected
                ? (Brush)FindResource("SuccessBrush")
                : (Brush)FindResource("ErrorBrush");

            ModelValueText.Text = GetDisplayValue(_windDevice?.Info.Model);
            FirmwareValueText.Text = GetDisplayValue(_windDevice?.Info.Firmware);
            HardwareValueText.Text = GetDisplayValue(_windDevice?.Info.Hardware);
            SerialValueText.Text = GetDisplayValue(_windDevice?.Info.SerialNumber);
        }

        private void LoadCurrentSettings()
        {
            // Set inside the method as well as at construction so the guard also holds if this is
            // called again; the finally clears it even if a control assignment throws.
            _isLoading = true;

            try
            {
                StaticPowerSlider.Value = Settings.StaticPower;
                StaticStepTextBox.Text = Settings.StaticPowerStep.ToString(CultureInfo.InvariantCulture);
                StaticMinimumTextBox.Text = Settings.StaticMinimumPower.ToString(CultureInfo.InvariantCulture);
                StaticMaximumTextBox.Text = Settings.StaticMaximumPower.ToString(CultureInfo.InvariantCulture);

                // Index 1 means manual curve and any other mode selects index 0;
                // SpeedBasedCurveModeComboBox_SelectionChanged uses the same mapping in reverse.
                SpeedBasedCurveModeComboBox.SelectedIndex = Settings.SpeedBasedMode == SpeedBasedWindMode.ManualCurve
                    ? 1
                    : 0;

                MaximumSpeedTextBox.Text = Settings.MaximumSpeedKmh.ToString(CultureInfo.InvariantCulture);
                SpeedMinimumPowerTextBox.Text = Settings.SpeedBasedMinimumPower.ToString(CultureInfo.InvariantCulture);
                SpeedMaximumPowerTextBox.Text = Settings.SpeedBasedMaximumPower.ToString(CultureInfo.InvariantCulture);
                SmoothingTextBox.Text = Settings.SmoothingPercent.ToString(CultureInfo.InvariantCulture);

                IgnitionCheckBox.IsChecked = Settings.IgnitionEnabled;
                IgnitionPowerSlider.Value = Settings.IgnitionPower;

                UpdateStaticToggleButton(_windController.StaticWindEnabled);
                UpdateModeDisplay();
                UpdateCurveModeDisplay();

                StaticPowerValueText.Text = $"{Settings.StaticPower} %";
                IgnitionPowerValueText.Text = $"{Settings.IgnitionPower} %";
                // The fan test power is not stored in settings, so its label is taken from the
                // slider's current value.
                FanTestPowerValueText.Text = $"{(int)FanTestPowerSlider.Value} %";

                UpdateBindingDisplay();
            }
            finally
            {
                _isLoading = false;
            }
        }

        private async void AssignStaticToggleButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            await AssignBindingAsync(WindBindingTarget.Toggle);
        }

        private async void AssignStaticIncreaseButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            await AssignBindingAsync(WindBindingTarget.Increase);
        }

        private async void AssignStaticDecreaseButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            await AssignBindingAsync(WindBindingTarget.Decrease);
        }

        /// <summary>
        /// Only one capture runs at a time: any earlier one is cancelled first, and the assign and
        /// clear buttons stay disabled until this one ends. Global input is suspended for the
        /// capture, and the finally resumes it and disposes the token source on every path,
        /// including no input, cancellation and errors.
        /// </summary>
        private async Task AssignBindingAsync(WindBindingTarget target)
        {
            CancelBindingAssignment();

            _isBindingAssignmentActive = true;
            _globalInputService.Suspend();
            _bindingCancellationTokenSource = new CancellationTokenSource();

            SetAssignmentButtonsEnabled(false);
            WindBindingStatusText.Text = LocalizationService.Get("PressInputNow");

            try
            {
                // The binding service is disposed when this block ends, whatever the outcome.
                using var inputBindingService = new InputBindingService(_globalInputService);

                InputBinding? binding = await inputBindingService.WaitForButtonPressAsync(
                    _bindingCancellationTokenSource.Token);

                // A null result shows the no-input message and leaves the stored binding
                // unchanged; the finally still restores input and the buttons.
                if (binding is null)
                {
                    WindBindingStatusText.Text = LocalizationService.Get("NoInputDetected");
                    return;
                }

                // SetBinding saves settings, then the display and the hotkey service are refreshed
                // so the new binding takes effect.
                SetBinding(target, binding);
                UpdateBindingDisplay();
                _windHotkeyService.RefreshBindings();

                WindBindingStatusText.Text = LocalizationService.Get("InputAssigned");
            }
            catch (OperationCanceledException)
            {
                WindBindingStatusText.Text = LocalizationService.Get("InputAssignmentCancelled");
            }
            catch
            {
                WindBindingStatusText.Text = LocalizationService.Get("InputDetectionError");
            }
            finally
            {
                _isBindingAssignmentActive = false;
                _globalInputService.Resume();
                _bindingCancellationTokenSource?.Dispose();
                _bindingCancellationTokenSource = null;
                SetAssignmentButtonsEnabled(true);
            }
        }

        private void ClearStaticToggleButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            ClearBinding(WindBindingTarget.Toggle);
        }

        private void ClearStaticIncreaseButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            ClearBinding(WindBindingTarget.Increase);
        }

        private void ClearStaticDecreaseButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            ClearBinding(WindBindingTarget.Decrease);
        }

        /// <summary>
        /// Clears the binding object held in settings in place rather than replacing it, then saves
        /// and lets the hotkey service reload its bindings.
        /// </summary>
        private void ClearBinding(WindBindingTarget target)
        {
            GetBinding(target).Clear();
            _windController.SaveSettings();

            UpdateBindingDisplay();
            _windHotkeyService.RefreshBindings();
            WindBindingStatusText.Text = LocalizationService.Get("Wind_InputCleared");
        }

        private void SetBinding(
            WindBindingTarget target,
            InputBinding binding)
        {
            // An unrecognised target changes nothing here, but settings are still saved.
            switch (target)
            {
                case WindBindingTarget.Toggle:
                    Settings.StaticToggleBinding = binding;
                    break;

                case WindBindingTarget.Increase:
                    Settings.StaticIncreaseBinding = binding;
                    break;

                case WindBindingTarget.Decrease:
                    Settings.StaticDecreaseBinding = binding;
                    break;
            }

            _windController.SaveSettings();
        }

        /// <summary>
        /// Unknown targets fall back to the toggle binding, so the result is never one outside the
        /// three static bindings.
        /// </summary>
        private InputBinding GetBinding(WindBindingTarget target)
        {
            return target switch
            {
                WindBindingTarget.Toggle => Settings.StaticToggleBinding,
                WindBindingTarget.Increase => Settings.StaticIncreaseBinding,
                WindBindingTarget.Decrease => Settings.StaticDecreaseBinding,
                _ => Settings.StaticToggleBinding
            };
        }

        private void UpdateBindingDisplay()
        {
            if (StaticToggleBindingText is null ||
                StaticIncreaseBindingText is null ||
                StaticDecreaseBindingText is null)
            {
                return;
            }

            StaticToggleBindingText.Text = GetLocalizedBindingDisplayName(
                Settings.StaticToggleBinding);

            StaticIncreaseBindingText.Text = GetLocalizedBindingDisplayName(
                Settings.StaticIncreaseBinding);

            StaticDecreaseBindingText.Text = GetLocalizedBindingDisplayName(
                Settings.StaticDecreaseBinding);
        }

        /// <summary>
        /// Unassigned bindings show the no-input text, keyboard bindings show the key, and any
        /// other type is shown as a device button, with a generic device name when none is stored.
        /// </summary>
        private static string GetLocalizedBindingDisplayName(InputBinding binding)
        {
            if (!binding.IsAssigned)
            {
                return LocalizationService.Get("NoInputAssigned");
            }

            if (binding.Type == InputBindingType.KeyboardKey)
            {
                return string.Format(
                    LocalizationService.Get("Wind_KeyboardBinding"),
                    binding.KeyboardKey);
            }

            string deviceName = string.IsNullOrWhiteSpace(binding.DeviceName)
                ? LocalizationService.Get("Wind_InputDevice")
                : binding.DeviceName;

            return string.Format(
                LocalizationService.Get("Wind_JoystickBinding"),
                deviceName,
                binding.ButtonNumber + 1);
        }
        /// <summary>
        /// Disables clearing as well as assigning, so a binding cannot be cleared while a capture
        /// for it is still pending.
        /// </summary>
        private void SetAssignmentButtonsEnabled(bool enabled)
        {
            AssignStaticToggleButton.IsEnabled = enabled;
            AssignStaticIncreaseButton.IsEnabled = enabled;
            AssignStaticDecreaseButton.IsEnabled = enabled;

            ClearStaticToggleButton.IsEnabled = enabled;
            ClearStaticIncreaseButton.IsEnabled = enabled;
            ClearStaticDecreaseButton.IsEnabled = enabled;
        }
        /// <summary>
        /// Reads the flag before clearing it so Resume is called only when a capture had suspended
        /// input; with no capture active only the token source is released.
        /// </summary>
        private void CancelBindingAssignment()
        {
            bool wasAssignmentActive = _isBindingAssignmentActive;

            _bindingCancellationTokenSource?.Cancel();
            _bindingCancellationTokenSource?.Dispose();
            _bindingCancellationTokenSource = null;

            _isBindingAssignmentActive = false;

            if (wasAssignmentActive)
            {
                _globalInputService.Resume();
            }
        }
        /// <summary>
        /// After the controller changes mode, the panels and the requested-output text are
        /// refreshed to match it.
        /// </summary>
        private void StaticModeButton_Click(object sender, RoutedEventArgs e)
        {
            _windController.SetMode(WindMode.Static);
            UpdateModeDisplay();
            UpdateTelemetry(_telemetryData);
        }

        private void SpeedBasedModeButton_Click(object sender, RoutedEventArgs e)
        {
            _windController.SetMode(WindMode.SpeedBased);
            UpdateModeDisplay();
            UpdateTelemetry(_telemetryData);
        }

        private void UpdateModeDisplay()
        {
            if (StaticSettingsPanel is null ||
                SpeedBasedSettingsPanel is null ||
                StaticModeIndicator is null ||
                SpeedBasedModeIndicator is null ||
                StaticModeButton is null ||
                SpeedBasedModeButton is null)
            {
                return;
            }

            // Only static mode counts as static here; any other mode shows the speed-based panel
            // and marks the speed-based button.
            bool staticMode = Settings.Mode == WindMode.Static;

            StaticSettingsPanel.Visibility = staticMode ? Visibility.Visible : Visibility.Collapsed;
            SpeedBasedSettingsPanel.Visibility = staticMode ? Visibility.Collapsed : Visibility.Visible;

            StaticModeIndicator.Fill = staticMode
                ? (Brush)FindResource("AccentBrush")
                : (Brush)FindResource("BorderBrush");

            SpeedBasedModeIndicator.Fill = staticMode
                ? (Brush)FindResource("BorderBrush")
                : (Brush)FindResource("AccentBrush");

            // The active mode button gets a fixed colour and a 2-unit border, while the inactive
            // one uses the theme border brush at 1 unit.
            StaticModeButton.BorderBrush = staticMode
                ? new SolidColorBrush(Color.FromRgb(198, 40, 40))
                : (Brush)FindResource("BorderBrush");

            SpeedBasedModeButton.BorderBrush = staticMode
                ? (Brush)FindResource("BorderBrush")
                : new SolidColorBrush(Color.FromRgb(198, 40, 40));

            StaticModeButton.BorderThickness = staticMode ? new Thickness(2) : new Thickness(1);
            SpeedBasedModeButton.BorderThickness = staticMode ? new Thickness(1) : new Thickness(2);
        }

        private void StaticWindToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // The button text itself is updated by WindController_StaticWindStateChanged; this
            // call only refreshes the requested output.
            _windController.ToggleStaticWind();
            UpdateTelemetry(_telemetryData);
        }

        private void UpdateStaticToggleButton(bool enabled)
        {
            if (StaticWindToggleButton is null)
            {
                return;
            }

            StaticWindToggleButton.Content = LocalizationService.Get(
                enabled ? "Wind_TurnOff" : "Wind_TurnOn");

            // The "turn off" state uses a fixed colour, and the "turn on" state uses the theme
            // accent brush.
            StaticWindToggleButton.Background = enabled
                ? new SolidColorBrush(Color.FromRgb(179, 38, 30))
                : (Brush)FindResource("AccentBrush");
        }

        private void StaticPowerSlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isLoading || StaticPowerValueText is null)
            {
                return;
            }

            // The slider value is rounded and clamped, so 47.6 becomes 48 and anything outside 0
            // to 100 is pinned to the nearest end.
            int value = Math.Clamp((int)Math.Round(e.NewValue), 0, 100);
            StaticPowerValueText.Text = $"{value} %";

            _windController.SetStaticPower(value);
            UpdateTelemetry(_telemetryData);
        }

        /// <summary>
        /// Only the box that raised the event is read; text that does not parse or is out of range
        /// is ignored, so settings keep their previous value while the user is still typing.
        /// </summary>
        private void StaticSettingTextBox_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            if (_isLoading)
            {
                return;
            }

            bool changed = false;

            if (sender == StaticStepTextBox &&
                TryReadInteger(StaticStepTextBox, 1, 100, out int step))
            {
                Settings.StaticPowerStep = step;
                changed = true;
            }
            else if (sender == StaticMinimumTextBox &&
                     TryReadInteger(StaticMinimumTextBox, 0, 100, out int minimum))
            {
                Settings.StaticMinimumPower = minimum;
                // A new minimum above the stored maximum raises the maximum too: minimum 60 with
                // maximum 50 leaves both at 60. The maximum box is not rewritten and still shows
                // 50.
                Settings.StaticMaximumPower = Math.Max(Settings.StaticMaximumPower, minimum);
                changed = true;
            }
            else if (sender == StaticMaximumTextBox &&
                     TryReadInteger(StaticMaximumTextBox, 0, 100, out int maximum))
            {
                Settings.StaticMaximumPower = maximum;
                // The mirror rule: a new maximum below the stored minimum lowers the minimum to
                // match.
                Settings.StaticMinimumPower = Math.Min(Settings.StaticMinimumPower, maximum);
                changed = true;
            }

            if (changed)
            {
                // The current power is pulled into the new range: power 30 with range 40 to 80
                // becomes 40.
                Settings.StaticPower = Math.Clamp(
                    Settings.StaticPower,
                    Settings.StaticMinimumPower,
                    Settings.StaticMaximumPower);

                _windController.SaveSettings();
            }
        }

        /// <summary>
        /// All three boxes must parse, and the maximum must be at least the parsed minimum, or
        /// nothing is applied. Example: minimum "60" with maximum "50" fails, and settings keep
        /// whatever the live handler already stored.
        /// </summary>
        private void ApplyStaticSettingsFromControls()
        {
            if (StaticStepTextBox is null ||
                StaticMinimumTextBox is null ||
                StaticMaximumTextBox is null)
            {
                return;
            }

            if (!TryReadInteger(StaticStepTextBox, 1, 100, out int step) ||
                !TryReadInteger(StaticMinimumTextBox, 0, 100, out int minimum) ||
                !TryReadInteger(StaticMaximumTextBox, minimum, 100, out int maximum))
            {
                return;
            }

            Settings.StaticPowerStep = step;
            Settings.StaticMinimumPower = minimum;
            Settings.StaticMaximumPower = maximum;
            Settings.StaticPower = Math.Clamp(Settings.StaticPower, minimum, maximum);

            _windController.SaveSettings();
        }

        private void SpeedBasedCurveModeComboBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (_isLoading || SpeedBasedCurveModeComboBox is null)
            {
                return;
            }

            // Index 1 selects the manual curve and any other index selects automatic, matching the
            // mapping in LoadCurrentSettings.
            SpeedBasedWindMode selectedCurveMode = SpeedBasedCurveModeComboBox.SelectedIndex == 1
                ? SpeedBasedWindMode.ManualCurve
                : SpeedBasedWindMode.Automatic;

            _windController.SetSpeedBasedMode(selectedCurveMode);
            UpdateCurveModeDisplay();
            UpdateTelemetry(_telemetryData);
        }

        private void UpdateCurveModeDisplay()
        {
            if (ManualCurvePlaceholder is null || MaximumSpeedTextBox is null)
            {
                return;
            }

            bool manual =
                Settings.SpeedBasedMode == SpeedBasedWindMode.ManualCurve;

            ManualCurvePlaceholder.Visibility = manual
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The maximum-speed box is only disabled, not ignored:
            // ApplySpeedBasedSettingsFromControls still reads it on commit.
            MaximumSpeedTextBox.IsEnabled = !manual;
        }

        private void SpeedBasedSettingTextBox_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            if (_isLoading)
            {
                return;
            }

            // The requested output is refreshed even when the text did not parse, which leaves the
            // displayed value unchanged.
            ApplySpeedBasedSettingFromSender(sender);
            UpdateTelemetry(_telemetryData);
        }

        private void ApplySpeedBasedSettingFromSender(object sender)
        {
            bool changed = false;

            // Maximum speed accepts 1 to 1000, so zero and negative speeds are rejected.
            if (sender == MaximumSpeedTextBox &&
                TryReadInteger(MaximumSpeedTextBox, 1, 1000, out int maximumSpeed))
            {
                Settings.MaximumSpeedKmh = maximumSpeed;
                changed = true;
            }
            else if (sender == SpeedMinimumPowerTextBox &&
                     TryReadInteger(SpeedMinimumPowerTextBox, 0, 100, out int minimum))
            {
                Settings.SpeedBasedMinimumPower = minimum;
                Settings.SpeedBasedMaximumPower = Math.Max(Settings.SpeedBasedMaximumPower, minimum);
                // Writing the corrected maximum back to its box triggers this handler again for
                // that box, which re-reads the same value and saves again.
                SpeedMaximumPowerTextBox.Text = Settings.SpeedBasedMaximumPower.ToString(CultureInfo.InvariantCulture);
                changed = true;
            }
            else if (sender == SpeedMaximumPowerTextBox &&
                     TryReadInteger(SpeedMaximumPowerTextBox, 0, 100, out int maximum))
            {
                Settings.SpeedBasedMaximumPower = maximum;
                // Unlike the minimum branch, this one does not rewrite the minimum box, so it can
                // show a value above the stored minimum.
                Settings.SpeedBasedMinimumPower = Math.Min(Settings.SpeedBasedMinimumPower, maximum);
                changed = true;
            }
            else if (sender == SmoothingTextBox &&
                     TryReadInteger(SmoothingTextBox, 0, 100, out int smoothing))
            {
                Settings.SmoothingPercent = smoothing;
                changed = true;
            }

            if (changed)
            {
                _windController.SaveSettings();
            }
        }

        /// <summary>
        /// Minimum is applied before maximum because the minimum step may raise the maximum and
        /// rewrite its box, so the maximum read next is already consistent. Each applied box saves
        /// separately.
        /// </summary>
        private void ApplySpeedBasedSettingsFromControls()
        {
            ApplySpeedBasedSettingFromSender(MaximumSpeedTextBox);
            ApplySpeedBasedSettingFromSender(SpeedMinimumPowerTextBox);
            ApplySpeedBasedSettingFromSender(SpeedMaximumPowerTextBox);
            ApplySpeedBasedSettingFromSender(SmoothingTextBox);
        }

        private void IgnitionCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading || IgnitionCheckBox is null)
            {
                return;
            }

            // An indeterminate check state (null) counts as disabled.
            Settings.IgnitionEnabled = IgnitionCheckBox.IsChecked == true;
            _windController.SaveSettings();
            UpdateTelemetry(_telemetryData);
        }

        private void IgnitionPowerSlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isLoading || IgnitionPowerValueText is null)
            {
                return;
            }

            int value = Math.Clamp((int)Math.Round(e.NewValue), 0, 100);
            // Unlike the static power slider, this value is written to settings here and saved
            // directly.
            Settings.IgnitionPower = value;
            IgnitionPowerValueText.Text = $"{value} %";

            _windController.SaveSettings();
            UpdateTelemetry(_telemetryData);
        }

        /// <summary>
        /// Runs without the _isLoading guard because it only updates the label; the test power is
        /// read from the slider when a test button is pressed.
        /// </summary>
        private void FanTestPowerSlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (FanTestPowerValueText is null)
            {
                return;
            }

            FanTestPowerValueText.Text = $"{(int)Math.Round(e.NewValue)} %";
        }

        private void TestLeftButton_Click(object sender, RoutedEventArgs e)
        {
            _windController.TestLeftFan(GetFanTestPower());
        }

        private void TestRightButton_Click(object sender, RoutedEventArgs e)
        {
            _windController.TestRightFan(GetFanTestPower());
        }

        private void TestBothButton_Click(object sender, RoutedEventArgs e)
        {
            _windController.TestBothFans(GetFanTestPower());
        }

        private void StopFansButton_Click(object sender, RoutedEventArgs e)
        {
            _windController.StopFans();
        }

        /// <summary>
        /// Returns 0 if the slider is not available; otherwise the slider value is rounded and
        /// clamped to 0 to 100.
        /// </summary>
        private int GetFanTestPower()
        {
            if (FanTestPowerSlider is null)
            {
                return 0;
            }

            return Math.Clamp((int)Math.Round(FanTestPowerSlider.Value), 0, 100);
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Integer, which accepts surrounding
        /// white space and a leading sign but no decimals or group separators. Bounds are
        /// inclusive, so " 42 " in 0 to 100 succeeds, while "101", "12.5" and empty text fail. On
        /// failure the out value is 0.
        /// </summary>
        private static bool TryReadInteger(
            TextBox textBox,
            int minimum,
            int maximum,
            out int value)
        {
            if (textBox is null)
            {
                value = 0;
                return false;
            }

            if (int.TryParse(
                textBox.Text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out value) && value >= minimum && value <= maximum)
            {
                return true;
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Null, empty or white-space values are shown as "-".
        /// </summary>
        private static string GetDisplayValue(string? value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? "-"
                : value;
        }
    }
}
