/*
 * Shows and saves the application settings, the three vision hotkey bindings, firmware updates for
 * connected devices and application updates in one WPF user control. The constructor loads the
 * saved settings into the controls while a loading flag is set, so the change handlers skip saving
 * during that pass. After that, each user change writes the whole settings object back through the
 * settings service. The three hotkey capture flows share one cancellation source and one active
 * flag, so only one capture runs at a time, and unloading the view cancels it. On Loaded the
 * firmware and application update panels subscribe to their services' StateChanged events, and on
 * Unloaded they unsubscribe; each event redraws the status text and buttons from service state on
 * the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BridaLor.Models;
using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Vision;

namespace BridaLor.Views
{
	public partial class SettingsView : UserControl
	{
		private readonly UpdateService _updateService;

		/// <summary>
		/// Created by this view rather than injected, so the firmware check state lives and dies
		/// with this control instance.
		/// </summary>
		private readonly FirmwareUpdateService _firmwareUpdateService = new FirmwareUpdateService();

		private readonly DeviceService _deviceService;

		private readonly VisionEngine _visionEngine;

		private readonly VisionHotkeyService _visionHotkeyService;

		/// <summary>
		/// Created locally rather than injected; its Load and Save read and write the whole
		/// ApplicationSettings object at once.
		/// </summary>
		private readonly SettingsService _settingsService = new SettingsService(null);

		/// <summary>
		/// Replaced by LoadApplicationSettings. Every change handler mutates this same instance and
		/// then saves all of it, not just the changed field.
		/// </summary>
		private ApplicationSettings _applicationSettings = new ApplicationSettings();

		/// <summary>
		/// Non-null only while a hotkey capture is awaiting input. The capture handler's finally
		/// block disposes and clears it, and Unloaded cancels it.
		/// </summary>
		private CancellationTokenSource? _visionBindingCancellationTokenSource;

		/// <summary>
		/// Checked by all three assign handlers and all three clear handlers, so a second capture
		/// or a clear cannot start while one capture is still waiting for input.
		/// </summary>
		private bool _isVisionBindingAssignmentActive;

		/// <summary>
		/// Set while LoadApplicationSettings writes IsChecked and SelectedIndex. Those writes raise
		/// the change events, and the handlers check this flag so they don't save the values they
		/// are only displaying.
		/// </summary>
		private bool _isLoadingApplicationSettings;

		/// <summary>
		/// Section that the Loaded handler passes to ShowSection once the control is in the visual
		/// tree.
		/// </summary>
		private readonly SettingsSection _initialSection;

		/// <summary>
		/// Each service argument is null-checked before any UI work. InitializeComponent must run
		/// before LoadApplicationSettings because loading writes to the named controls. Service
		/// event subscriptions are left to Loaded and Unloaded so they stay paired.
		/// </summary>
		public SettingsView(UpdateService updateService, DeviceService deviceService, VisionEngine visionEngine, VisionHotkeyService visionHotkeyService, SettingsSection initialSection = SettingsSection.General)
		{
			_updateService = updateService ?? throw new ArgumentNullException("updateService");
			_deviceService = deviceService ?? throw new ArgumentNullException("deviceService");
			_initialSection = initialSection;
			_visionEngine = visionEngine ?? throw new ArgumentNullException("visionEngine");
			_visionHotkeyService = visionHotkeyService ?? throw new ArgumentNullException("visionHotkeyService");
			InitializeComponent();
			LoadApplicationSettings();
			ApplicationVersionText.Text = GetApplicationVersion();
			base.Loaded += SettingsView_Loaded;
			base.Unloaded += SettingsView_Unloaded;
		}

		/// <summary>
		/// Pushes the saved settings into the controls under the loading flag. It also fills in a
		/// missing Vision section, so later handlers and displays can read it.
		/// </summary>
		private void LoadApplicationSettings()
		{
			_isLoadingApplicationSettings = true;
			_applicationSettings = _settingsService.Load();
			MinimizeToTrayToggle.IsChecked = _applicationSettings.MinimizeToTray;
			_applicationSettings.Vision ??= new VisionSettings();
			AutoStartVisionToggle.IsChecked = _applicationSettings.Vision.AutoStartWithIRacing;
			UpdateVisionHotkeyDisplay();
			UpdateVisionEditModeHotkeyDisplay();
			UpdateFuelWarningHotkeyDisplay();
			// The index follows the combo box's item order: Eco maps to 0, Smooth maps to 2, and
			// any other mode maps to 1. For example, a saved Smooth selects the third item. The
			// selection handler reads the item's Tag rather than this index.
			VisionPerformanceModeComboBox.SelectedIndex = ((_applicationSettings.Vision.PerformanceMode == VisionPerformanceMode.Eco) ? 0 : ((_applicationSettings.Vision.PerformanceMode == VisionPerformanceMode.Smooth) ? 2 : 1));
			_isLoadingApplicationSettings = false;
		}

		private void AutoStartVisionToggle_Changed(object sender, RoutedEventArgs e)
		{
			if (!_isLoadingApplicationSettings)
			{
				_applicationSettings.Vision ??= new VisionSettings();
				// An indeterminate (null) IsChecked is stored as false. The whole settings object
				// is saved on every toggle.
				_applicationSettings.Vision.AutoStartWithIRacing = AutoStartVisionToggle.IsChecked.GetValueOrDefault();
				_settingsService.Save(_applicationSettings);
			}
		}

		/// <summary>
		/// The mode comes from the selected item's Tag, parsed as the enum name. An item with a
		/// missing or unparsable Tag returns without saving anything. The save happens before the
		/// vision engine is asked to refresh its settings.
		/// </summary>
		private void VisionPerformanceModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!_isLoadingApplicationSettings)
			{
				if (!(VisionPerformanceModeComboBox.SelectedItem is ComboBoxItem comboBoxItem) || !Enum.TryParse<VisionPerformanceMode>(comboBoxItem.Tag?.ToString(), out var result))
				{
					return;
				}
				_applicationSettings.Vision ??= new VisionSettings();
				_applicationSettings.Vision.PerformanceMode = result;
				_settingsService.Save(_applicationSettings);
				_visionEngine.RefreshSettings();
			}
		}

		private void MinimizeToTrayToggle_Changed(object sender, RoutedEventArgs e)
		{
			if (!_isLoadingApplicationSettings)
			{
				// Same immediate save as the vision toggle; a null IsChecked becomes false.
				_applicationSettings.MinimizeToTray = MinimizeToTrayToggle.IsChecked.GetValueOrDefault();
				_settingsService.Save(_applicationSettings);
			}
		}

		private void SettingsView_Loaded(object sender, RoutedEventArgs e)
		{
			// These subscriptions are removed in SettingsView_Unloaded. Keeping the pair symmetric
			// stops repeated Loaded/Unloaded cycles from stacking handlers.
			_updateService.StateChanged += UpdateService_StateChanged;
			_firmwareUpdateService.StateChanged += FirmwareUpdateService_StateChanged;
			// The returned task is not awaited, so device detection continues after this handler
			// returns.
			RefreshFirmwareDevicesAsync();
			RefreshUpdateState();
			// Queued at Loaded priority instead of being called here, so the section switch and
			// ScrollToTop run after the current Loaded handler finishes.
			base.Dispatcher.BeginInvoke(new Action(() => ShowSection(_initialSection)), DispatcherPriority.Loaded);
			// Only a service that has never checked starts a check, so reopening the view does not
			// repeat the check.
			if (_updateService.State == UpdateState.NotChecked)
			{
				_ = _updateService.CheckForUpdatesAsync();
			}
		}

		/// <summary>
		/// Any section other than Updates or Hotkeys counts as General. For example, Hotkeys shows
		/// its anchor and the three hotkey cards and collapses the rest. The performance, rendering
		/// and about cards belong to General, and the firmware and feedback cards belong to
		/// Updates. The method is public so the section can change after construction.
		/// </summary>
		public void ShowSection(SettingsSection section)
		{
			bool isUpdates = section == SettingsSection.Updates;
			bool isHotkeys = section == SettingsSection.Hotkeys;
			bool isGeneral = !isUpdates && !isHotkeys;
			GeneralSettingsAnchor.Visibility = isGeneral ? Visibility.Visible : Visibility.Collapsed;
			GeneralWindowBehaviorCard.Visibility = isGeneral ? Visibility.Visible : Visibility.Collapsed;
			GeneralVisionStartupCard.Visibility = isGeneral ? Visibility.Visible : Visibility.Collapsed;
			HotkeysSectionAnchor.Visibility = isHotkeys ? Visibility.Visible : Visibility.Collapsed;
			GeneralVisionHotkeyCard.Visibility = isHotkeys ? Visibility.Visible : Visibility.Collapsed;
			GeneralVisionEditModeHotkeyCard.Visibility = isHotkeys ? Visibility.Visible : Visibility.Collapsed;
			FuelWarningHotkeyCard.Visibility = isHotkeys ? Visibility.Visible : Visibility.Collapsed;
			GeneralPerformanceCard.Visibility = isGeneral ? Visibility.Visible : Visibility.Collapsed;
			GeneralRenderingCard.Visibility = isGeneral ? Visibility.Visible : Visibility.Collapsed;
			GeneralAboutCard.Visibility = isGeneral ? Visibility.Visible : Visibility.Collapsed;
			FirmwareUpdatesCard.Visibility = isUpdates ? Visibility.Visible : Visibility.Collapsed;
			UpdatesSectionAnchor.Visibility = isUpdates ? Visibility.Visible : Visibility.Collapsed;
			FeedbackCard.Visibility = isUpdates ? Visibility.Visible : Visibility.Collapsed;
			SettingsScrollViewer.ScrollToTop();
		}

		private void SettingsView_Unloaded(object sender, RoutedEventArgs e)
		{
			// Cancels the token given to CaptureBindingAsync. Disposing the source and re-enabling
			// the buttons stay in the capture handler's finally block.
			_visionBindingCancellationTokenSource?.Cancel();
			_updateService.StateChanged -= UpdateService_StateChanged;
			_firmwareUpdateService.StateChanged -= FirmwareUpdateService_StateChanged;
		}

		/// <summary>
		/// Runs one capture for the main vision binding. Input handling is suspended and all six
		/// hotkey buttons are disabled until the finally block restores them on every path. A null
		/// capture result means no input was detected and leaves the binding unchanged.
		/// Cancellation and any other exception each only set a status message.
		/// </summary>
		private async void AssignVisionHotkeyButton_Click(object sender, RoutedEventArgs e)
		{
			if (_isVisionBindingAssignmentActive)
			{
				return;
			}
			_isVisionBindingAssignmentActive = true;
			_visionHotkeyService.SuspendInput();
			_visionBindingCancellationTokenSource = new CancellationTokenSource();
			SetVisionHotkeyButtonsEnabled(enabled: false);
			VisionHotkeyStatusText.Text = LocalizationService.Get("PressInputNow");
			try
			{
				// The field is read here before the await, so the token belongs to this capture
				// even though the field is cleared later.
				InputBinding inputBinding = await _visionHotkeyService.CaptureBindingAsync(_visionBindingCancellationTokenSource.Token);
				if (inputBinding is null)
				{
					VisionHotkeyStatusText.Text = LocalizationService.Get("NoInputDetected");
				}
				else
				{
					_visionHotkeyService.SetBinding(inputBinding);
					UpdateVisionHotkeyDisplay();
					VisionHotkeyStatusText.Text = LocalizationService.Get("InputAssigned");
				}
			}
			catch (OperationCanceledException)
			{
				VisionHotkeyStatusText.Text = LocalizationService.Get("InputAssignmentCancelled");
			}
			catch
			{
				VisionHotkeyStatusText.Text = LocalizationService.Get("InputDetectionError");
			}
			finally
			{
				_isVisionBindingAssignmentActive = false;
				_visionHotkeyService.ResumeInput();
				_visionBindingCancellationTokenSource?.Dispose();
				_visionBindingCancellationTokenSource = null;
				SetVisionHotkeyButtonsEnabled(enabled: true);
			}
		}

		private void ClearVisionHotkeyButton_Click(object sender, RoutedEventArgs e)
		{
			// Besides the disabled buttons, this flag stops a clear from running in the middle of
			// a capture.
			if (!_isVisionBindingAssignmentActive)
			{
				_visionHotkeyService.ClearBinding();
				UpdateVisionHotkeyDisplay();
				VisionHotkeyStatusText.Text = LocalizationService.Get("VisionHotkeyCleared");
			}
		}

		/// <summary>
		/// Builds the binding label. Unassigned shows "no input", a keyboard key shows the key, and
		/// every other type uses the joystick format. That format falls back to a generic device
		/// label when the name is blank. ButtonNumber is zero-based and shown one-based: a stored 0
		/// displays as button 1.
		/// </summary>
		private void UpdateVisionHotkeyDisplay()
		{
			if (VisionHotkeyBindingText != null)
			{
				InputBinding binding = _visionHotkeyService.GetBinding();
				VisionHotkeyBindingText.Text = ((!binding.IsAssigned) ? LocalizationService.Get("NoInputAssigned") : ((binding.Type != InputBindingType.KeyboardKey) ? string.Format(LocalizationService.Get("Wind_JoystickBinding"), string.IsNullOrWhiteSpace(binding.DeviceName) ? LocalizationService.Get("Wind_InputDevice") : binding.DeviceName, binding.ButtonNumber + 1) : string.Format(LocalizationService.Get("Wind_KeyboardBinding"), binding.KeyboardKey)));
			}
		}

		/// <summary>
		/// All six buttons switch together, so a capture for any one slot locks all three slots.
		/// </summary>
		private void SetVisionHotkeyButtonsEnabled(bool enabled)
		{
			AssignVisionHotkeyButton.IsEnabled = enabled;
			ClearVisionHotkeyButton.IsEnabled = enabled;
			AssignVisionEditModeHotkeyButton.IsEnabled = enabled;
			ClearVisionEditModeHotkeyButton.IsEnabled = enabled;
			AssignFuelWarningHotkeyButton.IsEnabled = enabled;
			ClearFuelWarningHotkeyButton.IsEnabled = enabled;
		}

		/// <summary>
		/// Same capture flow as the main vision hotkey, but the result is stored in the edit-mode
		/// slot and reported in that slot's status text.
		/// </summary>
		private async void AssignVisionEditModeHotkeyButton_Click(object sender, RoutedEventArgs e)
		{
			if (_isVisionBindingAssignmentActive)
			{
				return;
			}
			_isVisionBindingAssignmentActive = true;
			_visionHotkeyService.SuspendInput();
			_visionBindingCancellationTokenSource = new CancellationTokenSource();
			SetVisionHotkeyButtonsEnabled(enabled: false);
			VisionEditModeHotkeyStatusText.Text = LocalizationService.Get("PressInputNow");
			try
			{
				InputBinding inputBinding = await _visionHotkeyService.CaptureBindingAsync(_visionBindingCancellationTokenSource.Token);
				if (inputBinding is null)
				{
					VisionEditModeHotkeyStatusText.Text = LocalizationService.Get("NoInputDetected");
				}
				else
				{
					_visionHotkeyService.SetEditModeBinding(inputBinding);
					UpdateVisionEditModeHotkeyDisplay();
					VisionEditModeHotkeyStatusText.Text = LocalizationService.Get("InputAssigned");
				}
			}
			catch (OperationCanceledException)
			{
				VisionEditModeHotkeyStatusText.Text = LocalizationService.Get("InputAssignmentCancelled");
			}
			catch
			{
				VisionEditModeHotkeyStatusText.Text = LocalizationService.Get("InputDetectionError");
			}
			finally
			{
				_isVisionBindingAssignmentActive = false;
				_visionHotkeyService.ResumeInput();
				_visionBindingCancellationTokenSource?.Dispose();
				_visionBindingCancellationTokenSource = null;
				SetVisionHotkeyButtonsEnabled(enabled: true);
			}
		}

		private void ClearVisionEditModeHotkeyButton_Click(object sender, RoutedEventArgs e)
		{
			if (!_isVisionBindingAssignmentActive)
			{
				_visionHotkeyService.ClearEditModeBinding();
				UpdateVisionEditModeHotkeyDisplay();
				VisionEditModeHotkeyStatusText.Text = LocalizationService.Get("VisionEditModeHotkeyCleared");
			}
		}

		/// <summary>
		/// Same label rules as UpdateVisionHotkeyDisplay, applied to the edit-mode binding.
		/// </summary>
		private void UpdateVisionEditModeHotkeyDisplay()
		{
			if (VisionEditModeHotkeyBindingText != null)
			{
				InputBinding editModeBinding = _visionHotkeyService.GetEditModeBinding();
				VisionEditModeHotkeyBindingText.Text = ((!editModeBinding.IsAssigned) ? LocalizationService.Get("NoInputAssigned") : ((editModeBinding.Type != InputBindingType.KeyboardKey) ? string.Format(LocalizationService.Get("Wind_JoystickBinding"), string.IsNullOrWhiteSpace(editModeBinding.DeviceName) ? LocalizationService.Get("Wind_InputDevice") : editModeBinding.DeviceName, editModeBinding.ButtonNumber + 1) : string.Format(LocalizationService.Get("Wind_KeyboardBinding"), editModeBinding.KeyboardKey)));
			}
		}

		/// <summary>
		/// Same capture flow as the other two slots, storing the result as the fuel warning dismiss
		/// binding.
		/// </summary>
		private async void AssignFuelWarningHotkeyButton_Click(object sender, RoutedEventArgs e)
		{
			if (_isVisionBindingAssignmentActive)
			{
				return;
			}
			_isVisionBindingAssignmentActive = true;
			_visionHotkeyService.SuspendInput();
			_visionBindingCancellationTokenSource = new CancellationTokenSource();
			SetVisionHotkeyButtonsEnabled(enabled: false);
			FuelWarningHotkeyStatusText.Text = LocalizationService.Get("PressInputNow");
			try
			{
				InputBinding inputBinding = await _visionHotkeyService.CaptureBindingAsync(_visionBindingCancellationTokenSource.Token);
				if (inputBinding is null)
				{
					FuelWarningHotkeyStatusText.Text = LocalizationService.Get("NoInputDetected");
				}
				else
				{
					_visionHotkeyService.SetFuelWarningDismissBinding(inputBinding);
					UpdateFuelWarningHotkeyDisplay();
					FuelWarningHotkeyStatusText.Text = LocalizationService.Get("InputAssigned");
				}
			}
			catch (OperationCanceledException)
			{
				FuelWarningHotkeyStatusText.Text = LocalizationService.Get("InputAssignmentCancelled");
			}
			catch
			{
				FuelWarningHotkeyStatusText.Text = LocalizationService.Get("InputDetectionError");
			}
			finally
			{
				_isVisionBindingAssignmentActive = false;
				_visionHotkeyService.ResumeInput();
				_visionBindingCancellationTokenSource?.Dispose();
				_visionBindingCancellationTokenSource = null;
				SetVisionHotkeyButtonsEnabled(enabled: true);
			}
		}

		private void ClearFuelWarningHotkeyButton_Click(object sender, RoutedEventArgs e)
		{
			if (!_isVisionBindingAssignmentActive)
			{
				_visionHotkeyService.ClearFuelWarningDismissBinding();
				UpdateFuelWarningHotkeyDisplay();
				FuelWarningHotkeyStatusText.Text = LocalizationService.Get("FuelWarningHotkeyCleared");
			}
		}

		/// <summary>
		/// Same label rules as the other two displays, applied to the fuel warning dismiss binding.
		/// </summary>
		private void UpdateFuelWarningHotkeyDisplay()
		{
			if (FuelWarningHotkeyBindingText != null)
			{
				InputBinding fuelWarningDismissBinding = _visionHotkeyService.GetFuelWarningDismissBinding();
				FuelWarningHotkeyBindingText.Text = ((!fuelWarningDismissBinding.IsAssigned) ? LocalizationService.Get("NoInputAssigned") : ((fuelWarningDismissBinding.Type != InputBindingType.KeyboardKey) ? string.Format(LocalizationService.Get("Wind_JoystickBinding"), string.IsNullOrWhiteSpace(fuelWarningDismissBinding.DeviceName) ? LocalizationService.Get("Wind_InputDevice") : fuelWarningDismissBinding.DeviceName, fuelWarningDismissBinding.ButtonNumber + 1) : string.Format(LocalizationService.Get("Wind_KeyboardBinding"), fuelWarningDismissBinding.KeyboardKey)));
			}
		}

		private async void RefreshFirmwareDevicesButton_Click(object sender, RoutedEventArgs e)
		{
			await RefreshFirmwareDevicesAsync();
		}

		/// <summary>
		/// Rebuilds the firmware device list. Connected devices whose Device is HYDRO or WIND
		/// (case-insensitive) come first, ordered by Device, followed by anything the legacy
		/// detector finds. The detector receives those devices' port names. The action button stays
		/// disabled here; the SelectionChanged handler enables it once an item is selected.
		/// </summary>
		private async Task RefreshFirmwareDevicesAsync()
		{
			// Captured before ItemsSource is replaced, because the new items are new objects and
			// the old selection would be lost.
			string selectedPort = GetFirmwarePort(FirmwareDeviceBox.SelectedItem);
			FirmwareUpdateStatusText.Text = LocalizationService.Get("SearchingFirmwareDevices");
			FirmwareUpdateActionButton.IsEnabled = false;
			DeviceInfo[] currentDevices = _deviceService.GetDevicesSnapshot().Select((ConnectedDevice item) => item.Info).Where((DeviceInfo info) => info.Device.Equals("HYDRO", StringComparison.OrdinalIgnoreCase) || info.Device.Equals("WIND", StringComparison.OrdinalIgnoreCase)).OrderBy((DeviceInfo info) => info.Device)
				.ToArray();
			IReadOnlyList<LegacyWindsimulatorInfo> legacy = await LegacyWindsimulatorDetector.FindAsync(currentDevices.Select((DeviceInfo info) => info.PortName).ToArray());
			object[] array = currentDevices.Cast<object>().Concat(legacy).ToArray();
			FirmwareDeviceBox.ItemsSource = array;
			// Reselects the item on the previous port, compared case-insensitively, or else falls
			// back to the first item. For example, if COM4 was selected and is still present, it
			// stays selected; if it is gone, the first device is selected.
			FirmwareDeviceBox.SelectedItem = array.FirstOrDefault((object item) => GetFirmwarePort(item).Equals(selectedPort, StringComparison.OrdinalIgnoreCase)) ?? array.FirstOrDefault();
			// Only the empty list needs handling here; a non-empty list gets its texts from the
			// selection change.
			if (array.Length == 0)
			{
				FirmwareDeviceDetailsText.Text = "";
				FirmwareUpdateStatusText.Text = LocalizationService.Get("NoFirmwareDeviceFound");
				FirmwareUpdateActionButton.IsEnabled = false;
			}
		}

		/// <summary>
		/// Returns the port for either device type. Null and any other object give an empty string,
		/// which only matches another empty port.
		/// </summary>
		private static string GetFirmwarePort(object? device)
		{
			if (!(device is DeviceInfo deviceInfo))
			{
				if (device is LegacyWindsimulatorInfo legacyWindsimulatorInfo)
				{
					return legacyWindsimulatorInfo.PortName;
				}
				return "";
			}
			return deviceInfo.PortName;
		}

		private void FirmwareDeviceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Clears the firmware service's state so a result for the previously selected device
			// does not carry over.
			_firmwareUpdateService.Reset();
			if (FirmwareDeviceBox.SelectedItem is DeviceInfo device)
			{
				FirmwareDeviceDetailsText.Text = string.Format(LocalizationService.Get("FirmwareDeviceDetails"), device.Device, device.PortName, device.Firmware, device.SerialNumber);
			}
			else if (FirmwareDeviceBox.SelectedItem is LegacyWindsimulatorInfo legacyWindsimulatorInfo)
			{
				FirmwareDeviceDetailsText.Text = string.Format(LocalizationService.Get("OriginalSimHubFirmwareDetails"), legacyWindsimulatorInfo.PortName, legacyWindsimulatorInfo.FirmwareRevision);
			}
			else
			{
				FirmwareDeviceDetailsText.Text = "";
				FirmwareUpdateActionButton.IsEnabled = false;
				return;
			}
			// Any selected device starts in the "not checked" state, with the button offering a
			// check.
			FirmwareUpdateStatusText.Text = LocalizationService.Get("FirmwareNotChecked");
			FirmwareUpdateActionButton.Content = LocalizationService.Get("CheckFirmwareUpdate");
			FirmwareUpdateActionButton.IsEnabled = true;
		}

		/// <summary>
		/// One button handles both phases. While no update is known it runs a check. Once the state
		/// is UpdateAvailable with an AvailablePackage, it asks for confirmation and launches the
		/// update. A legacy selection takes precedence over a DeviceInfo. The button stays disabled
		/// until a firmware state change or the catch block enables it again.
		/// </summary>
		private async void FirmwareUpdateActionButton_Click(object sender, RoutedEventArgs e)
		{
			object? selectedItem = FirmwareDeviceBox.SelectedItem;
			DeviceInfo? device = selectedItem as DeviceInfo;
			LegacyWindsimulatorInfo? legacy = selectedItem as LegacyWindsimulatorInfo;
			if (device == null && legacy == null)
			{
				return;
			}
			FirmwareUpdateActionButton.IsEnabled = false;
			try
			{
				// This label is used only in the log line below.
				string device2 = ((legacy == null) ? device!.Device : "WIND (original SimHub firmware)");
				string port = legacy?.PortName ?? device!.PortName;
				DebugLogger.Log(string.Format("Firmware update button clicked for {0} on {1}; state={2}.", device2, port, _firmwareUpdateService.State));
				if (_firmwareUpdateService.State == FirmwareUpdateState.UpdateAvailable && _firmwareUpdateService.AvailablePackage != null)
				{
					MessageBoxResult messageBoxResult;
					Window window = Window.GetWindow(this);
					// The message box is owned by the hosting window when there is one; otherwise
					// it is shown without an owner.
					messageBoxResult = ((!(window != null)) ? MessageBox.Show(LocalizationService.Get("FirmwareUpdateConfirmation"), LocalizationService.Get("FirmwareUpdates"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) : MessageBox.Show(window, LocalizationService.Get("FirmwareUpdateConfirmation"), LocalizationService.Get("FirmwareUpdates"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation));
					MessageBoxResult messageBoxResult2 = messageBoxResult;
					DebugLogger.Log($"Firmware update confirmation result: {messageBoxResult2}.");
					if (messageBoxResult2 == MessageBoxResult.Yes)
					{
						if (legacy != null)
						{
							_firmwareUpdateService.LaunchUpdate(legacy);
						}
						else
						{
							_firmwareUpdateService.LaunchUpdate(device!, allowNoUpdateFile: false);
						}
					}
					else
					{
						// Declining redraws from current state, which re-enables the button that
						// was disabled above.
						RefreshFirmwareUpdateState();
					}
				}
				else if (legacy != null)
				{
					await _firmwareUpdateService.CheckAsync(legacy);
				}
				else
				{
					await _firmwareUpdateService.CheckAsync(device!);
				}
			}
			catch (Exception ex)
			{
				DebugLogger.Log("Firmware update launch failed: " + ex);
				// The exception message replaces the status text, and the button is re-enabled so
				// the user can retry.
				FirmwareUpdateStatusText.Text = ex.Message;
				FirmwareUpdateActionButton.IsEnabled = true;
				Window owner = Window.GetWindow(this);
				if (owner == null)
				{
					MessageBox.Show(ex.Message, LocalizationService.Get("FirmwareUpdates"), MessageBoxButton.OK, MessageBoxImage.Hand);
				}
				else
				{
					MessageBox.Show(owner, ex.Message, LocalizationService.Get("FirmwareUpdates"), MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
		}

		/// <summary>
		/// StateChanged may be raised off the UI thread, so the refresh is marshalled through
		/// BeginInvoke. On the UI thread it runs directly.
		/// </summary>
		private void FirmwareUpdateService_StateChanged()
		{
			if (!base.Dispatcher.CheckAccess())
			{
				base.Dispatcher.BeginInvoke(RefreshFirmwareUpdateState);
			}
			else
			{
				RefreshFirmwareUpdateState();
			}
		}

		/// <summary>
		/// Redraws the firmware status from service state. Failed shows LastError when it is
		/// non-null. The button is enabled only outside Checking and Preparing, and only with a
		/// device of either type selected. Its label switches to install only in UpdateAvailable,
		/// which matches the branch taken in the click handler.
		/// </summary>
		private void RefreshFirmwareUpdateState()
		{
			FirmwareUpdateState state = _firmwareUpdateService.State;
			FirmwarePackage latestPackage = _firmwareUpdateService.LatestPackage;
			FirmwareUpdateStatusText.Text = state switch
			{
				FirmwareUpdateState.Checking => LocalizationService.Get("CheckingFirmwareUpdate"), 
				FirmwareUpdateState.UpToDate => LocalizationService.Get("FirmwareIsUpToDate"), 
				FirmwareUpdateState.UpdateAvailable => string.Format(LocalizationService.Get("FirmwareUpdateAvailable"), latestPackage?.Version), 
				FirmwareUpdateState.Preparing => LocalizationService.Get("PreparingFirmwareUpdate"), 
				FirmwareUpdateState.Failed => _firmwareUpdateService.LastError ?? LocalizationService.Get("FirmwareUpdateCheckFailed"), 
				_ => LocalizationService.Get("FirmwareNotChecked"), 
			};
			FirmwareUpdateActionButton.IsEnabled = state != FirmwareUpdateState.Checking && state != FirmwareUpdateState.Preparing && (FirmwareDeviceBox.SelectedItem is DeviceInfo || FirmwareDeviceBox.SelectedItem is LegacyWindsimulatorInfo);
			FirmwareUpdateActionButton.Content = ((state == FirmwareUpdateState.UpdateAvailable) ? LocalizationService.Get("InstallFirmwareUpdate") : LocalizationService.Get("CheckFirmwareUpdate"));
		}

		/// <summary>
		/// Same thread marshalling as the firmware handler, applied to the application update
		/// service.
		/// </summary>
		private void UpdateService_StateChanged()
		{
			if (!base.Dispatcher.CheckAccess())
			{
				base.Dispatcher.BeginInvoke(RefreshUpdateState);
			}
			else
			{
				RefreshUpdateState();
			}
		}

		/// <summary>
		/// Installs when an update is available, installation is blocked, or a failure happened
		/// after an update was found. For example, Failed with a non-null AvailableUpdate retries
		/// the install, while Failed without one retries the check. The button stays disabled until
		/// RefreshUpdateState enables it.
		/// </summary>
		private async void UpdateActionButton_Click(object sender, RoutedEventArgs e)
		{
			UpdateActionButton.IsEnabled = false;
			if (_updateService.State == UpdateState.UpdateAvailable || _updateService.State == UpdateState.InstallationBlocked || (_updateService.State == UpdateState.Failed && _updateService.AvailableUpdate != null))
			{
				await _updateService.DownloadAndInstallAsync();
			}
			else
			{
				await _updateService.CheckForUpdatesAsync();
			}
		}

		private void DiscordFeedbackButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Shell execution hands the link to the system's default handler. A failure is
				// only logged and the view stays usable.
				Process.Start(new ProcessStartInfo
				{
					FileName = "https://community.example/discord",
					UseShellExecute = true
				});
			}
			catch (Exception exception)
			{
				DebugLogger.Log("Could not open the Calnevo Discord link: " + exception);
			}
		}

		/// <summary>
		/// Redraws the update panel from service state. The version line shows the available
		/// version if there is one, otherwise the installed version. The progress bar is visible
		/// only while Downloading. The button is disabled in Checking, Downloading and
		/// LaunchingInstaller, and its label follows the same conditions as
		/// UpdateActionButton_Click.
		/// </summary>
		private void RefreshUpdateState()
		{
			UpdateState state = _updateService.State;
			UpdateManifest availableUpdate = _updateService.AvailableUpdate;
			AvailableUpdateVersionText.Text = ((availableUpdate == null) ? string.Format(LocalizationService.Get("InstalledVersion"), _updateService.CurrentVersion) : string.Format(LocalizationService.Get("AvailableVersion"), availableUpdate.Version));
			UpdateDownloadProgress.Value = _updateService.DownloadProgressPercent;
			UpdateDownloadProgress.Visibility = ((state == UpdateState.Downloading) ? Visibility.Visible : Visibility.Collapsed);
			UpdateReleaseNotesText.Text = FormatPatchNotes(_updateService.LatestManifest);
			UpdateStatusText.Text = GetUpdateStatusText(state, availableUpdate);
			UpdateActionButton.IsEnabled = state != UpdateState.Checking && state != UpdateState.Downloading && state != UpdateState.LaunchingInstaller;
			UpdateActionButton.Content = state switch
			{
				UpdateState.UpdateAvailable => LocalizationService.Get("InstallUpdate"), 
				UpdateState.InstallationBlocked => LocalizationService.Get("InstallUpdate"), 
				UpdateState.Failed => ((availableUpdate != null) ? LocalizationService.Get("RetryUpdateInstall") : LocalizationService.Get("RetryUpdateCheck")), 
				_ => LocalizationService.Get("CheckForUpdates"), 
			};
		}

		/// <summary>
		/// Formats release notes as plain text. A null manifest shows a loading message. An empty
		/// PatchNotes list falls back to a single entry built from ReleaseNotes, or to a "no notes"
		/// message when ReleaseNotes is blank. Each entry gets a "Version" line, an optional local
		/// date, and bullet lines for its non-blank trimmed changes, with a blank line between
		/// entries.
		/// </summary>
		private static string FormatPatchNotes(UpdateManifest? manifest)
		{
			if (manifest == null)
			{
				return LocalizationService.Get("PatchNotesLoading");
			}
			IReadOnlyList<UpdatePatchNote> readOnlyList = manifest.PatchNotes;
			if (readOnlyList.Count == 0)
			{
				if (string.IsNullOrWhiteSpace(manifest.ReleaseNotes))
				{
					return LocalizationService.Get("NoPatchNotesAvailable");
				}
				readOnlyList = new UpdatePatchNote[1]
				{
					new UpdatePatchNote
					{
						Version = manifest.Version,
						PublishedUtc = manifest.PublishedUtc,
						Changes = new string[1] { manifest.ReleaseNotes }
					}
				};
			}
			// Sorting by parsed Version compares numerically, so 1.10.0 sorts above 1.2.0, which a
			// string comparison would reverse.
			UpdatePatchNote[] array = (from item in readOnlyList
				orderby ParseVersionForSorting(item.Version) descending
				select item).ToArray();
			StringBuilder stringBuilder = new StringBuilder();
			foreach (UpdatePatchNote updatePatchNote in array)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.AppendLine();
				}
				stringBuilder.Append("Version ");
				stringBuilder.AppendLine(updatePatchNote.Version);
				if (updatePatchNote.PublishedUtc.HasValue)
				{
					StringBuilder stringBuilder2 = stringBuilder;
					DateTimeOffset valueOrDefault = updatePatchNote.PublishedUtc.GetValueOrDefault();
					// The timestamp is converted to local time before formatting, so a UTC time
					// near midnight can show the neighbouring day.
					stringBuilder2.AppendLine(valueOrDefault.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.CurrentCulture));
				}
				foreach (string text in updatePatchNote.Changes)
				{
					if (!string.IsNullOrWhiteSpace(text))
					{
						stringBuilder.Append("• ");
						stringBuilder.AppendLine(text.Trim());
					}
				}
			}
			// Removes the trailing newline left by the last AppendLine.
			return stringBuilder.ToString().TrimEnd();
		}

		/// <summary>
		/// Drops any suffix after the first '-' or '+' before parsing, so "2.1.0-beta" sorts as
		/// 2.1.0. Text that still fails to parse becomes 0.0, which sorts last in the descending
		/// order.
		/// </summary>
		private static Version ParseVersionForSorting(string value)
		{
			if (!Version.TryParse(value.Split(new char[2] { '-', '+' }, 2, StringSplitOptions.TrimEntries)[0], out var result))
			{
				return new Version();
			}
			return result;
		}

		/// <summary>
		/// Failed is split by whether an update manifest exists: with one, the install failed;
		/// without one, the check failed. Unknown states also show the check-failed text.
		/// </summary>
		private static string GetUpdateStatusText(UpdateState state, UpdateManifest? update)
		{
			return state switch
			{
				UpdateState.NotChecked => LocalizationService.Get("UpdateNotChecked"), 
				UpdateState.Checking => LocalizationService.Get("CheckingForUpdates"), 
				UpdateState.UpToDate => LocalizationService.Get("ApplicationIsUpToDate"), 
				UpdateState.UpdateAvailable => string.Format(LocalizationService.Get("UpdateAvailable"), update?.Version), 
				UpdateState.Downloading => string.Format(LocalizationService.Get("DownloadingUpdate"), update?.Version), 
				UpdateState.InstallationBlocked => LocalizationService.Get("UpdateInstallationBlocked"), 
				UpdateState.LaunchingInstaller => LocalizationService.Get("InstallingUpdate"), 
				UpdateState.Failed => ((update != null) ? LocalizationService.Get("UpdateInstallationFailed") : LocalizationService.Get("UpdateCheckFailed")), 
				_ => LocalizationService.Get("UpdateCheckFailed"), 
			};
		}

		/// <summary>
		/// Prefers the informational version with any build metadata after '+' removed, so
		/// "1.4.2+abc" shows as 1.4.2. Otherwise it uses the first three parts of the assembly
		/// version, and "Alpha" if neither is available.
		/// </summary>
		private static string GetApplicationVersion()
		{
			Assembly assembly = typeof(SettingsView).Assembly;
			string version = ((AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute)))?.InformationalVersion;
			if (!string.IsNullOrWhiteSpace(version))
			{
				int plus = version!.IndexOf('+');
				if (plus < 0)
				{
					return version;
				}
				return version.Substring(0, plus);
			}
			return assembly.GetName().Version?.ToString(3) ?? "Alpha";
		}
	}
}
