/*
 * Shows the state of the rumble device and builds one editor row per effect from
 * RumbleController.EffectSettings. Each row writes straight into its own settings object and then
 * calls the controller's SaveSettings. Rows are built once, in the constructor. The device panel
 * is refreshed by UpdateDevice, which runs on every Loaded and whenever a caller invokes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BridaLor.Rumble;
using BridaLor.Settings;
using LocalizationService = BridaLor.Services.LocalizationService;

namespace BridaLor.Views;

/// <summary>
/// The Rumble page: the kit that RumbleController drives (port, motor count) and, for each effect,
/// whether it is on, its strength and the motor it drives. Each change is saved at once and
/// applies from the next telemetry frame.
/// </summary>
public partial class RumbleView : UserControl
{
    /// <summary>
    /// The view's only state. Every row reads from and writes into settings objects that come from
    /// this controller.
    /// </summary>
    private readonly RumbleController _rumbleController;

    public RumbleView(RumbleController rumbleController)
    {
        // Checked before InitializeComponent, so a null controller fails before any control or row
        // is built.
        _rumbleController = rumbleController ?? throw new ArgumentNullException(nameof(rumbleController));
        InitializeComponent();

        // Rows follow the key order, whatever order EffectSettings enumerates in.
        foreach (var (effect, setting) in _rumbleController.EffectSettings.OrderBy(pair => pair.Key))
        {
            EffectsPanel.Children.Add(CreateEffectRow(effect, setting));
        }

        // Loaded fires again each time the view re-enters the visual tree, so the device panel is
        // refreshed on every visit and not only the first.
        Loaded += (_, _) => UpdateDevice();
    }

    public void UpdateDevice()
    {
        RumbleDeviceInfo? device = _rumbleController.Device;

        ConnectionStatusText.Text = LocalizationService.Get(device is null ? "NotConnected" : "Connected");
        // FindResource throws when a key cannot be found, so both brushes must be reachable from
        // this view.
        ConnectionStatusIndicator.Fill = (Brush)FindResource(device is null ? "ErrorBrush" : "SuccessBrush");
        PortText.Text = device?.PortName ?? "-";
        // With MotorCount 2 this shows 2, a space and the localized RumbleMotors text. With no
        // device it shows a dash.
        MotorCountText.Text = device is null ? "-" : $"{device.MotorCount} {LocalizationService.Get("RumbleMotors")}";
    }

    private DockPanel CreateEffectRow(RumbleEffectType effect, RumbleEffectSettings setting)
    {
        var enabledCheckBox = new CheckBox
        {
            Content = effect.ToString(),
            IsChecked = setting.Enabled,
            Width = 160,
            VerticalAlignment = VerticalAlignment.Center
        };
        // With snapping at tick frequency 1, Value stays on whole numbers from 0 to 100, so the
        // rounding in the handler turns 75.0 into 75.
        var strengthSlider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            IsSnapToTickEnabled = true,
            TickFrequency = 1,
            Value = setting.StrengthPercent,
            VerticalAlignment = VerticalAlignment.Center
        };
        var strengthText = new TextBlock
        {
            Text = $"{setting.StrengthPercent} %",
            Width = 50,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        var targetComboBox = new ComboBox
        {
            ItemsSource = Enum.GetValues<RumbleMotorTarget>(),
            SelectedItem = setting.Target,
            Width = 100,
            Margin = new Thickness(8, 0, 0, 0)
        };

        // Subscribed after the initial values, so building the row saves nothing.
        enabledCheckBox.Click += (_, _) =>
        {
            // A null IsChecked counts as off.
            setting.Enabled = enabledCheckBox.IsChecked == true;
            _rumbleController.SaveSettings();
        };
        strengthSlider.ValueChanged += (_, e) =>
        {
            setting.StrengthPercent = (int)Math.Round(e.NewValue);
            strengthText.Text = $"{setting.StrengthPercent} %";
            _rumbleController.SaveSettings();
        };
        targetComboBox.SelectionChanged += (_, _) =>
        {
            // SelectedItem is one of the boxed enum values that ItemsSource was filled with, so
            // the cast unboxes it.
            setting.Target = (RumbleMotorTarget)targetComboBox.SelectedItem;
            _rumbleController.SaveSettings();
        };

        // A DockPanel stretches its last child over the width that is left, so the slider, added
        // last, fills the space between the left check box and the right-docked pair.
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(enabledCheckBox, Dock.Left);
        DockPanel.SetDock(targetComboBox, Dock.Right);
        // Right-docked children line up inward in the order they are added. The combo box, added
        // first, sits at the far right and the percentage text sits just left of it.
        DockPanel.SetDock(strengthText, Dock.Right);
        row.Children.Add(enabledCheckBox);
        row.Children.Add(targetComboBox);
        row.Children.Add(strengthText);
        row.Children.Add(strengthSlider);
        return row;
    }
}
