/*
 * Drives the Hydro device page from a HydroController. UpdateView reads the controller's device,
 * pump power, binding and flush state; it runs on construction, on Loaded, and whenever the
 * controller raises StateChanged. User actions go back as controller calls: slider pump power, a
 * press-and-hold test button, flush, stop, and an async input capture guarded by a cancellation
 * token source. The _isInitializing flag stops slider values set by code from being sent back
 * through SetPumpPower. Unloading cancels any capture, releases a held test button and
 * unsubscribes from StateChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BridaLor.Models;
using BridaLor.Services;
using InputBinding = BridaLor.Models.InputBinding;
using LocalizationService = BridaLor.Services.LocalizationService;

namespace BridaLor.Views;

public partial class HydroView : UserControl
{
    private readonly HydroController _hydroController;

    /// <summary>
    /// While true, PumpPowerSlider_ValueChanged updates only the percentage label and does not call
    /// the controller.
    /// </summary>
    private bool _isInitializing;

    /// <summary>
    /// Records that a press was sent, so a release sends false at most once and only after a true.
    /// </summary>
    private bool _isTestButtonPressed;

    /// <summary>
    /// Non-null only while an input capture runs; ShowConnectedDevice reads this to keep
    /// AssignButton disabled during a capture.
    /// </summary>
    private CancellationTokenSource? _bindingCancellationTokenSource;

    public HydroView(HydroController hydroController)
    {
        _hydroController = hydroController
            ?? throw new ArgumentNullException(nameof(hydroController));

        // Set before InitializeComponent and the first UpdateView, so slider changes raised while
        // the view is built do not reach the controller.
        _isInitializing = true;

        InitializeComponent();

        Loaded += HydroView_Loaded;
        Unloaded += HydroView_Unloaded;

        _hydroController.StateChanged += HydroController_StateChanged;

        UpdateView();

        _isInitializing = false;
    }

    private void HydroView_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateView();
    }

    private void HydroController_StateChanged()
    {
        // StateChanged may be raised off the UI thread, and controls may only be touched on the
        // dispatcher thread, so the refresh is queued there instead.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(UpdateView));
            return;
        }

        UpdateView();
    }

    private void UpdateView()
    {
        ConnectedDevice? device = _hydroController.Device;

        if (device is not null && device.IsConnected)
        {
            ShowConnectedDevice(device);
        }
        else
        {
            ShowDisconnectedState();
        }

        int pumpPower = _hydroController.PumpPower;

        // Saving and restoring the flag, rather than clearing it, keeps the constructor's true in
        // place when UpdateView runs during construction.
        bool previousInitializingState = _isInitializing;
        _isInitializing = true;

        PumpPowerSlider.Value = pumpPower;
        // The label is set here too, because ValueChanged does not fire when the slider already
        // holds this value.
        PumpPowerValueText.Text = $"{pumpPower} %";

        _isInitializing = previousInitializingState;

        InputBinding binding = _hydroController.InputBinding;

        AssignedButtonText.Text = binding.IsAssigned
            ? binding.DisplayName
            : LocalizationService.Get("NoInputAssigned");

        // Fills the status only when it is blank, so messages left by AssignButton_Click, such as
        // NoInputDetected, survive later refreshes.
        if (binding.IsAssigned && string.IsNullOrWhiteSpace(BindingStatusText.Text))
        {
            BindingStatusText.Text = _hydroController.IsInputMonitoring
                ? LocalizationService.Get("InputLoaded")
                : LocalizationService.Get("InputAssignmentFailed");
        }
    }

    private void ShowConnectedDevice(ConnectedDevice device)
    {
        ConnectionStatusText.Text = LocalizationService.Get("Connected");
        ConnectionStatusIndicator.Fill = (Brush)FindResource("SuccessBrush");

        DeviceModelText.Text = GetDisplayValue(device.Info.Model);
        FirmwareText.Text = GetDisplayValue(device.Info.Firmware);
        HardwareText.Text = GetDisplayValue(device.Info.Hardware);
        SerialNumberText.Text = GetDisplayValue(device.Info.SerialNumber);
        PortText.Text = GetDisplayValue(device.Info.PortName);

        PumpPowerSlider.IsEnabled = true;
        // Test and flush stay disabled while a flush is active, but stop stays available so the
        // flush can be ended.
        PumpTestButton.IsEnabled = !_hydroController.IsFlushActive;
        FlushButton.IsEnabled = !_hydroController.IsFlushActive;
        StopPumpButton.IsEnabled = true;

        AssignButton.IsEnabled = _bindingCancellationTokenSource is null;
    }

    private void ShowDisconnectedState()
    {
        ConnectionStatusText.Text = LocalizationService.Get("NotConnected");
        ConnectionStatusIndicator.Fill = (Brush)FindResource("ErrorBrush");

        DeviceModelText.Text = "-";
        FirmwareText.Text = "-";
        HardwareText.Text = "-";
        SerialNumberText.Text = "-";
        PortText.Text = "-";

        PumpPowerSlider.IsEnabled = false;
        PumpTestButton.IsEnabled = false;
        FlushButton.IsEnabled = false;
        StopPumpButton.IsEnabled = false;

        AssignButton.IsEnabled = false;
    }

    private void PumpPowerSlider_ValueChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        // Math.Round uses banker's rounding: 37.6 gives 38, 37.5 gives 38, and 36.5 gives 36.
        int roundedValue = (int)Math.Round(e.NewValue);

        PumpPowerValueText.Text = $"{roundedValue} %";

        if (_isInitializing)
        {
            return;
        }

        _hydroController.SetPumpPower(roundedValue);
    }

    /// <summary>
    /// Preview events are marked handled so the button's own click logic does not consume the
    /// press; the controller sees the pressed state only while the mouse is held.
    /// </summary>
    private void PumpTestButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_hydroController.IsConnected)
        {
            return;
        }

        _isTestButtonPressed = true;

        _hydroController.SetTestButtonPressed(true);

        e.Handled = true;
    }

    private void PumpTestButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ReleaseTestButton();

        e.Handled = true;
    }

    /// <summary>
    /// Leaving the button counts as a release; otherwise, dragging off the button would leave the
    /// pressed state set, since the mouse-up would land elsewhere.
    /// </summary>
    private void PumpTestButton_MouseLeave(object sender, MouseEventArgs e)
    {
        ReleaseTestButton();
    }

    private void ReleaseTestButton()
    {
        if (!_isTestButtonPressed)
        {
            return;
        }

        _isTestButtonPressed = false;

        _hydroController.SetTestButtonPressed(false);
    }

    private void FlushButton_Click(object sender, RoutedEventArgs e)
    {
        // Any held test state is cleared first, so it does not outlast the flush.
        ReleaseTestButton();

        _hydroController.StartFlush();
    }

    private void StopPumpButton_Click(object sender, RoutedEventArgs e)
    {
        ReleaseTestButton();

        _hydroController.StopPump();
    }

    /// <summary>
    /// Only one capture exists at a time. The finally block always disposes the token source and
    /// sets it to null, which lets ShowConnectedDevice re-enable the button on later refreshes.
    /// </summary>
    private async void AssignButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_hydroController.IsConnected)
        {
            return;
        }

        CancelBindingCapture();

        _bindingCancellationTokenSource = new CancellationTokenSource();

        AssignButton.IsEnabled = false;

        BindingStatusText.Text = LocalizationService.Get("PressInputNow");

        try
        {
            InputBinding? binding =
                await _hydroController.CaptureAndAssignInputAsync(
                    _bindingCancellationTokenSource.Token);

            // A null result means no input arrived before the capture ended.
            if (binding is null)
            {
                BindingStatusText.Text = LocalizationService.Get("NoInputDetected");
                return;
            }

            AssignedButtonText.Text = binding.DisplayName;

            // The binding was stored, but the status also reports whether input monitoring
            // actually started.
            BindingStatusText.Text = _hydroController.IsInputMonitoring
                ? LocalizationService.Get("InputAssigned")
                : LocalizationService.Get("InputAssignmentFailed");
        }
        catch (OperationCanceledException)
        {
            BindingStatusText.Text = LocalizationService.Get("InputAssignmentCancelled");
        }
        catch (Exception exception)
        {
            DebugLogger.Log(
                "Hydro input assignment failed: " + exception.Message);

            BindingStatusText.Text =
                LocalizationService.Get("InputDetectionError");
        }
        finally
        {
            CancelBindingCapture();

            // Re-enabled only if the device is still connected when the capture ends.
            AssignButton.IsEnabled = _hydroController.IsConnected;
        }
    }

    /// <summary>
    /// Cancel can throw if a registered callback throws; the empty catch ensures the source is
    /// still disposed and cleared.
    /// </summary>
    private void CancelBindingCapture()
    {
        if (_bindingCancellationTokenSource is null)
        {
            return;
        }

        try
        {
            _bindingCancellationTokenSource.Cancel();
        }
        catch
        {
        }

        _bindingCancellationTokenSource.Dispose();
        _bindingCancellationTokenSource = null;
    }

    private void HydroView_Unloaded(object sender, RoutedEventArgs e)
    {
        CancelBindingCapture();

        ReleaseTestButton();

        _hydroController.StateChanged -= HydroController_StateChanged;
    }

    private static string GetDisplayValue(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value;
    }
}
