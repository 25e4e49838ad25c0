/*
 * Builds the dashboard's device list in code: each ConnectedDevice becomes a card from
 * CreateDeviceCard, an optional rumble device adds one more card, and the header count and status
 * sentence come from the total. Behaviour reaches the cards through the callbacks given to the
 * constructor. A regular card's button carries its device in Tag, and OpenButton_Click passes that
 * device to the device callback. The rumble card's button calls the rumble callback directly.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BridaLor.Models;
using BridaLor.Rumble;
using LocalizationService = BridaLor.Services.LocalizationService;

namespace BridaLor.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Receives the device taken from a card's Tag when its open button is clicked; when null,
    /// those buttons do nothing.
    /// </summary>
    private readonly Action<ConnectedDevice>? _openDeviceAction;
    private readonly Action? _openRumbleAction;
    /// <summary>
    /// When set, ShowDevices appends one extra card for it and counts it as a connected device.
    /// </summary>
    private readonly RumbleDeviceInfo? _rumbleDevice;

    /// <summary>
    /// Leaves every callback and the rumble device null, so the view opens on the empty state with
    /// the NoDevicesCard placeholder.
    /// </summary>
    public HomeView()
    {
        InitializeComponent();
        ShowDevices(Array.Empty<ConnectedDevice>());
    }

    /// <summary>
    /// The fields must be assigned before ShowDevices runs, because the rumble card is only added
    /// if _rumbleDevice is already set; calling ShowDevices earlier would drop that card and its
    /// count.
    /// </summary>
    public HomeView(
        IEnumerable<ConnectedDevice> devices,
        Action<ConnectedDevice>? openDeviceAction = null,
        RumbleDeviceInfo? rumbleDevice = null,
        Action? openRumbleAction = null)
    {
        InitializeComponent();

        _openDeviceAction = openDeviceAction;
        _rumbleDevice = rumbleDevice;
        _openRumbleAction = openRumbleAction;
        ShowDevices(devices);
    }

    /// <summary>
    /// Counts while adding cards, so the sequence is enumerated once. For example, two devices plus
    /// a rumble device give a count of 3, which selects the MultipleDevicesConnected text formatted
    /// with 3.
    /// </summary>
    private void ShowDevices(IEnumerable<ConnectedDevice> devices)
    {
        // Clearing removes every child, including NoDevicesCard, which is why the empty path adds
        // the placeholder back.
        DeviceCardsPanel.Children.Clear();

        var connectedDeviceCount = 0;

        foreach (var device in devices)
        {
            connectedDeviceCount++;

            var deviceCard = CreateDeviceCard(device);
            DeviceCardsPanel.Children.Add(deviceCard);
        }

        // The rumble device counts toward the total even with no ordinary devices, so a
        // rumble-only setup shows OneDeviceConnected and hides the placeholder.
        if (_rumbleDevice is not null)
        {
            connectedDeviceCount++;
            DeviceCardsPanel.Children.Add(CreateRumbleDeviceCard(_rumbleDevice));
        }

        ConnectedDeviceCountText.Text = connectedDeviceCount.ToString();

        // With a count of zero, the placeholder becomes the panel's only child and the singular
        // and plural texts are skipped.
        if (connectedDeviceCount == 0)
        {
            DashboardStatusText.Text = LocalizationService.Get("NoDevicesDetected");
            NoDevicesCard.Visibility = Visibility.Visible;
            DeviceCardsPanel.Children.Add(NoDevicesCard);
            return;
        }

        // The plural text is used as a format string with the count as its argument, so its
        // translation must contain a matching placeholder.
        DashboardStatusText.Text = connectedDeviceCount == 1
            ? LocalizationService.Get("OneDeviceConnected")
            : string.Format(LocalizationService.Get("MultipleDevicesConnected"), connectedDeviceCount);
        NoDevicesCard.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Uses a two-column grid: a star column for the text and an auto column sized to the button,
    /// which keeps the button at the right edge. Unlike ordinary cards, this button is always
    /// enabled.
    /// </summary>
    private Border CreateRumbleDeviceCard(RumbleDeviceInfo device)
    {
        var grid = new Grid();

        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });

        var info = new StackPanel();

        info.Children.Add(new TextBlock
        {
            Text = LocalizationService.Get("RumbleKit"),
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextBrush")
        });

        // Joins the connected label, port name and motor count with middle dots into one subtitle
        // line.
        info.Children.Add(new TextBlock
        {
            Text = $"{LocalizationService.Get("Connected")} · {device.PortName} · {device.MotorCount} {LocalizationService.Get("RumbleMotors")}",
            FontSize = 13,
            Foreground = (Brush)FindResource("SubTextBrush"),
            Margin = new Thickness(0, 12, 0, 0)
        });

        var openButton = new Button
        {
            Content = LocalizationService.Get("OpenDevice"),
            Width = 130,
            Height = 42,
            Background = (Brush)FindResource("AccentBrush"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Ignores sender and arguments; with no rumble callback the click is a no-op.
        openButton.Click += (_, _) => _openRumbleAction?.Invoke();
        Grid.SetColumn(openButton, 1);

        grid.Children.Add(info);
        grid.Children.Add(openButton);

        return new Border
        {
            Background = (Brush)FindResource("CardBrush"),
            BorderBrush = (Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(24),
            Margin = new Thickness(0, 0, 0, 14),
            Child = grid
        };
    }

    /// <summary>
    /// Shows the name, a coloured status dot with text, and firmware and model lines. The open
    /// button is enabled only when device.IsConnected is true, so disconnected devices are listed
    /// but cannot be opened.
    /// </summary>
    private Border CreateDeviceCard(ConnectedDevice device)
    {
        var grid = new Grid();

        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });

        var infoPanel = new StackPanel();

        var deviceNameText = new TextBlock
        {
            Text = GetDeviceDisplayName(device.Info),
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextBrush")
        };

        var statusPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 14, 0, 0)
        };

        var statusIndicator = new System.Windows.Shapes.Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = (Brush)FindResource(device.IsConnected ? "SuccessBrush" : "ErrorBrush"),
            Margin = new Thickness(0, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var statusText = new TextBlock
        {
            Text = device.IsConnected ? LocalizationService.Get("Connected") : LocalizationService.Get("NotConnected"),
            FontSize = 14,
            Foreground = (Brush)FindResource("SubTextBrush")
        };

        statusPanel.Children.Add(statusIndicator);
        statusPanel.Children.Add(statusText);

        var firmwareText = new TextBlock
        {
            Text = $"{LocalizationService.Get("Firmware")} {GetDisplayValue(device.Info.Firmware)}",
            FontSize = 13,
            Foreground = (Brush)FindResource("SubTextBrush"),
            Margin = new Thickness(0, 10, 0, 0)
        };

        var modelText = new TextBlock
        {
            Text = $"{LocalizationService.Get("Model")} {GetDisplayValue(device.Info.Model)}",
            FontSize = 13,
            Foreground = (Brush)FindResource("SubTextBrush"),
            Margin = new Thickness(0, 5, 0, 0)
        };

        infoPanel.Children.Add(deviceNameText);
        infoPanel.Children.Add(statusPanel);
        infoPanel.Children.Add(firmwareText);
        infoPanel.Children.Add(modelText);

        var openButton = new Button
        {
            Content = LocalizationService.Get("OpenDevice"),
            Width = 130,
            Height = 42,
            Background = (Brush)FindResource("AccentBrush"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = device,
            IsEnabled = device.IsConnected
        };

        openButton.Click += OpenButton_Click;

        Grid.SetColumn(openButton, 1);

        grid.Children.Add(infoPanel);
        grid.Children.Add(openButton);

        return new Border
        {
            Background = (Brush)FindResource("CardBrush"),
            BorderBrush = (Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(24),
            Margin = new Thickness(0, 0, 0, 14),
            Child = grid
        };
    }

    /// <summary>
    /// Ignores clicks whose sender is not a Button or whose Tag is not a ConnectedDevice, and
    /// forwards the rest to the device callback.
    /// </summary>
    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        if (button.Tag is not ConnectedDevice device)
        {
            return;
        }

        _openDeviceAction?.Invoke(device);
    }

    /// <summary>
    /// The order of checks decides the name: an exact, case-insensitive "HYDRO" in Device wins
    /// first; next, "WIND" anywhere in Device or Model; then any non-blank Model; otherwise the
    /// generic text. For example, Device "X" with Model "windpro" gives WindSimulator, because the
    /// substring test ignores case.
    /// </summary>
    private static string GetDeviceDisplayName(DeviceInfo device)
    {
        if (device.Device.Equals("HYDRO", StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationService.Get("Hydro");
        }

        if (device.Device.Contains("WIND", StringComparison.OrdinalIgnoreCase) ||
            device.Model.Contains("WIND", StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationService.Get("WindSimulator");
        }

        if (!string.IsNullOrWhiteSpace(device.Model))
        {
            return device.Model;
        }

        return LocalizationService.Get("GenericCalnevoDevice");
    }

    /// <summary>
    /// Null, empty and whitespace-only values all become "-".
    /// </summary>
    private static string GetDisplayValue(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value;
    }
}
