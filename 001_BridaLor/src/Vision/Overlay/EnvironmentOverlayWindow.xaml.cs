/*
 * A WPF overlay window that shows either a list of weather metrics or a single temperature
 * reading; the widget kind given to the constructor decides which, once. ApplySettings pushes
 * theme colors, layout, font scale and shape settings onto named XAML elements, and UpdateSnapshot
 * then fills the header, footer, metric list and temperature text from a weather snapshot and
 * session info. SetEditMode switches between a click-through, non-activating window and one that
 * can be dragged by the card and resized by the corner handle. BoundsChanged is raised after a
 * drag or resize ends, so the owner can read the new bounds. The Win32 extended styles need a
 * window handle, so they are applied on SourceInitialized and again on every edit-mode change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using BridaLor.Services;
using BridaLor.Vision.Weather;

namespace BridaLor.Vision.Overlay;

public partial class EnvironmentOverlayWindow : Window
{
    /// <summary>
    /// Index for Get/SetWindowLong that selects the extended style; the three flags below are the
    /// Win32 bits for click-through, tool window and no-activate.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x00000020L;
    private const long WsExToolWindow = 0x00000080L;
    private const long WsExNoActivate = 0x08000000L;

    private readonly VisionWidgetKind _kind;
    private bool _isEditMode;
    private bool _isResizing;
    /// <summary>
    /// Resize baseline captured on mouse down; MouseMove measures from this fixed start, not from
    /// the previous move.
    /// </summary>
    private Point _resizeStart;
    private double _resizeStartWidth;
    private double _resizeStartHeight;
    private readonly VisionWindowShapeEditor _shapeEditor;

    /// <summary>
    /// Default metric order handed to VisionMetricLayout.GetOrderedKeys; each key must match a case
    /// in the label, value and enabled switches, or it shows its raw name, shows "—" or stays
    /// hidden.
    /// </summary>
    private static readonly string[] WeatherMetricKeys =
    {
        "Precipitation",
        "TrackWetness",
        "Humidity",
        "WindSpeed",
        "WindDirection",
        "SkyCondition",
        "TrackTemperature",
        "AirTemperature"
    };

    public EnvironmentOverlayWindow(VisionWidgetKind kind)
    {
        // Only these three kinds have a layout here; any other kind throws before
        // InitializeComponent runs.
        if (kind != VisionWidgetKind.Weather
            && kind != VisionWidgetKind.TrackTemperature
            && kind != VisionWidgetKind.AirTemperature)
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        _kind = kind;
        InitializeComponent();
        // Must follow InitializeComponent, because the editor receives the named elements
        // OverlayCard and RootContentGrid.
        _shapeEditor = new VisionWindowShapeEditor(this, OverlayCard, RootContentGrid, kind);
        ConfigureMode();
        // The window has no handle yet inside the constructor, so the extended style waits for
        // SourceInitialized.
        SourceInitialized += SourceInitializedHandler;
    }

    public VisionWidgetKind Kind => _kind;

    public event Action<VisionWidgetKind>? BoundsChanged;

    private void ConfigureMode()
    {
        // Weather shows the metric list without a title; the temperature kinds show the single
        // value with a title and a context line.
        var isWeather = _kind == VisionWidgetKind.Weather;
        WeatherItemsControl.Visibility = isWeather ? Visibility.Visible : Visibility.Collapsed;
        TemperaturePanel.Visibility = isWeather ? Visibility.Collapsed : Visibility.Visible;
        TitleText.Text = _kind switch
        {
            VisionWidgetKind.TrackTemperature => "TRACK TEMPERATURE",
            VisionWidgetKind.AirTemperature => "AIR TEMPERATURE",
            _ => "WEATHER"
        };
        TitleText.Visibility = isWeather ? Visibility.Collapsed : Visibility.Visible;
        TemperatureContextText.Text = _kind == VisionWidgetKind.TrackTemperature ? "TRACK SURFACE" : "AMBIENT AIR";
    }

    /// <summary>
    /// The -1 sentinel can never equal a clamped scale (0.5 to 2.5), so the first ApplyFontScale
    /// call always sets the transform.
    /// </summary>
    private double _appliedFontScale = -1d;

    public void ApplySettings(VisionSettings settings)
    {
        var theme = settings.GetThemeForWidget(_kind);
        var widget = settings.GetWidget(_kind);

        VisionOverlayThemeResources.Apply(this, theme, widget);

        if (_kind == VisionWidgetKind.Weather)
        {
            // FindResource throws if the chosen key is not found in the window's resources.
            WeatherItemsControl.ItemsPanel = (ItemsPanelTemplate)FindResource(
                widget.MetricsVerticalLayout ? "VerticalMetricsPanel" : "WeatherHorizontalMetricsPanel");
        }

        // Each brush falls back to the hex literal when the theme string fails to parse, and the
        // multiplier scales its alpha: fallback alpha 0xE6 (230) with Opacity 0.5 gives 115.
        OverlayCard.Background = CreateBrush(theme.BackgroundColor, "#E612151B", theme.Opacity);
        OverlayCard.BorderBrush = CreateBrush(theme.MutedTextColor, "#594C5868", 0.35);
        OverlayCard.BorderThickness = widget.ShowBorder ? new Thickness(theme.BorderThickness) : new Thickness(0);
        OverlayCard.CornerRadius = new CornerRadius(theme.CornerRadius);
        // The header is 28 high for weather and 36 for the temperature kinds; a height of 0
        // collapses the row.
        HeaderRow.Height = widget.ShowHeader
            ? new GridLength(_kind == VisionWidgetKind.Weather ? 28 : 36)
            : new GridLength(0);
        HeaderGrid.Background = CreateBrush(theme.HeaderBackgroundColor, "#F21D222B", theme.Opacity);
        FooterGrid.Background = CreateBrush(theme.FooterBackgroundColor, "#B91D222B", theme.Opacity);
        AccentBar.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E");
        EditBadge.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E", 0.8);
        ResizeHandle.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E", 0.75);
        // The font family is rebuilt only when the name differs, ignoring case.
        if (!FontFamily.Source.Equals(theme.FontFamily, StringComparison.OrdinalIgnoreCase))
        {
            FontFamily = VisionFontCatalog.Create(theme.FontFamily);
        }
        ApplyFontScale(theme.FontScale);
        // The effective thickness is 0 when the border is off, so the shape editor draws no
        // outline.
        _shapeEditor.Apply(widget, OverlayCard.BorderBrush, widget.ShowBorder ? theme.BorderThickness : 0, AccentBar.Background);
        // Window opacity stays at 1; theme.Opacity acts only through the brush alphas set above.
        Opacity = 1.0;
    }

    private void ApplyFontScale(double scale)
    {
        // Out-of-range values are pinned, so 3.0 becomes 2.5; an unchanged scale such as 1.0
        // applied twice skips rebuilding the transform.
        scale = Math.Clamp(scale, 0.5, 2.5);
        if (Math.Abs(_appliedFontScale - scale) < 0.001)
        {
            return;
        }

        _appliedFontScale = scale;
        // A LayoutTransform, unlike a RenderTransform, makes the scaled content take part in
        // measuring and arranging.
        RootContentGrid.LayoutTransform = new ScaleTransform(scale, scale);
    }

    public void UpdateSnapshot(WeatherSnapshot snapshot, VisionSettings settings, VisionSessionInfo sessionInfo, IEnumerable<int> iRatings)
    {
        var widget = settings.GetWidget(_kind);
        // When connected, the header is built from the user's chosen fields; if that gives
        // nothing, a live or wet-declared status is shown instead. When disconnected, a waiting
        // text in English or German is shown.
        var header = snapshot.IsConnected
            ? VisionOverlayInfoFormatter.Format(
                widget.HeaderInfoFields, widget.HeaderInfoIconFields, widget.HeaderInfoOrder,
                sessionInfo, iRatings)
            : string.Empty;
        ConnectionText.Text = snapshot.IsConnected
            ? (string.IsNullOrEmpty(header)
                ? (snapshot.WeatherDeclaredWet ? "iRacing · Wet declared" : "iRacing · Live")
                : header)
            : LocalizationService.CurrentLanguage == "en" ? "Waiting for iRacing …" : "Warte auf iRacing …";

        // The footer is always empty while disconnected, so its row collapses to zero height.
        var footer = snapshot.IsConnected
            ? VisionOverlayInfoFormatter.Format(
                widget.FooterInfoFields, widget.FooterInfoIconFields, widget.FooterInfoOrder,
                sessionInfo, iRatings)
            : string.Empty;
        FooterInfoText.Text = footer;
        FooterGrid.Visibility = string.IsNullOrEmpty(footer) ? Visibility.Collapsed : Visibility.Visible;
        FooterRow.Height = string.IsNullOrEmpty(footer) ? new GridLength(0) : new GridLength(24);

        // Even when disconnected the list is rebuilt, so every enabled metric shows "—".
        if (!snapshot.IsConnected)
        {
            RefreshWeatherItems(snapshot, widget);
            TemperatureText.Text = "—";
            return;
        }

        RefreshWeatherItems(snapshot, widget);
        // One decimal, so 23.46 shows as "23.5 °C"; the weather kind gets "—", though its panel is
        // collapsed.
        TemperatureText.Text = _kind switch
        {
            VisionWidgetKind.TrackTemperature => $"{snapshot.TrackTemperatureCelsius:0.0} °C",
            VisionWidgetKind.AirTemperature => $"{snapshot.AirTemperatureCelsius:0.0} °C",
            _ => "—"
        };
    }

    private void RefreshWeatherItems(WeatherSnapshot snapshot, VisionWidgetSettings widget)
    {
        // A new list is built on each call and replaces ItemsSource, so the control rebinds to a
        // new collection every update.
        var items = new List<VisionMetricDisplayItem>();
        foreach (var key in VisionMetricLayout.GetOrderedKeys(widget.WeatherFieldOrder, WeatherMetricKeys))
        {
            if (!IsWeatherMetricEnabled(widget, key))
            {
                continue;
            }

            // Keys listed in WeatherIconFields get a short symbol instead of the text label.
            var asIcon = VisionMetricLayout.Contains(widget.WeatherIconFields, key);
            var label = key switch
            {
                "Precipitation" => asIcon ? "☂" : "PRECIPITATION",
                "TrackWetness" => asIcon ? "≋" : "TRACK WETNESS",
                "Humidity" => asIcon ? "💧" : "HUMIDITY",
                "WindSpeed" => asIcon ? "➤" : "WIND SPEED",
                "WindDirection" => asIcon ? "↗" : "WIND DIRECTION",
                "SkyCondition" => asIcon ? "☁" : "SKY",
                "TrackTemperature" => asIcon ? "▰" : "TRACK TEMP",
                "AirTemperature" => asIcon ? "◉" : "AIR TEMP",
                _ => key
            };
            // The arrow is used only in the wind-direction value: a label of "NW" and 315.4
            // degrees gives "↓  NW  315°".
            var arrow = widget.WeatherShowWindDirectionArrow ? "↓  " : string.Empty;
            var value = snapshot.IsConnected
                ? key switch
                {
                    "Precipitation" => $"{snapshot.PrecipitationPercent:0.#} %",
                    "TrackWetness" => snapshot.TrackWetness,
                    "Humidity" => $"{snapshot.RelativeHumidityPercent:0} %",
                    "WindSpeed" => $"{snapshot.WindSpeedKph:0} km/h",
                    "WindDirection" => $"{arrow}{snapshot.WindDirectionLabel}  {snapshot.WindDirectionDegrees:0}°",
                    "SkyCondition" => snapshot.SkyCondition,
                    "TrackTemperature" => $"{snapshot.TrackTemperatureCelsius:0.0} °C",
                    "AirTemperature" => $"{snapshot.AirTemperatureCelsius:0.0} °C",
                    _ => "—"
                }
                : "—";
            items.Add(new VisionMetricDisplayItem(label, value));
        }

        WeatherItemsControl.ItemsSource = items;
    }

    /// <summary>
    /// Unknown keys map to false, so they never reach the list.
    /// </summary>
    private static bool IsWeatherMetricEnabled(VisionWidgetSettings widget, string key)
        => key switch
        {
            "Precipitation" => widget.WeatherShowPrecipitation,
            "TrackWetness" => widget.WeatherShowTrackWetness,
            "Humidity" => widget.WeatherShowHumidity,
            "WindSpeed" => widget.WeatherShowWindSpeed,
            "WindDirection" => widget.WeatherShowWindDirection,
            "SkyCondition" => widget.WeatherShowSkyCondition,
            "TrackTemperature" => widget.WeatherShowTrackTemperature,
            "AirTemperature" => widget.WeatherShowAirTemperature,
            _ => false
        };

    public void SetEditMode(bool enabled)
    {
        // The flag must be set before ApplyExtendedWindowStyle, which reads it.
        _isEditMode = enabled;
        _shapeEditor.SetEditMode(enabled);
        EditBadge.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        ResizeHandle.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        ApplyExtendedWindowStyle();
    }

    public void SetHostApplicationActive(bool isActive)
    {
        // While the host application is active the overlay drops out of topmost, so the host can
        // cover it.
        Topmost = !isActive;
    }

    private void SourceInitializedHandler(object? sender, EventArgs e)
    {
        ApplyExtendedWindowStyle();
    }

    private void ApplyExtendedWindowStyle()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Before SourceInitialized there is no handle; the handler runs this method again once one
        // exists.
        if (handle == IntPtr.Zero)
        {
            return;
        }

        // Tool window is always added. Edit mode clears click-through and no-activate, so the card
        // gets mouse input and can be dragged; otherwise both are set, and clicks pass to the
        // window beneath.
        var style = GetWindowLongPtr(handle, GwlExStyle).ToInt64() | WsExToolWindow;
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

    private void OverlayCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down; it returns only when the button is
        // released, so BoundsChanged fires after the move.
        if (!_isEditMode || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        DragMove();
        BoundsChanged?.Invoke(_kind);
    }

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
        // Capturing the mouse keeps move and up events on the handle when the cursor leaves it;
        // Handled stops the event from bubbling to ancestors.
        ResizeHandle.CaptureMouse();
        e.Handled = true;
    }

    private void ResizeHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isResizing)
        {
            return;
        }

        var current = e.GetPosition(this);
        // Start width 300 and a cursor moved from x=280 to x=330 gives 350; the result never drops
        // below MinWidth.
        Width = Math.Max(MinWidth, _resizeStartWidth + current.X - _resizeStart.X);
        Height = Math.Max(MinHeight, _resizeStartHeight + current.Y - _resizeStart.Y);
        e.Handled = true;
    }

    private void ResizeHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isResizing)
        {
            return;
        }

        _isResizing = false;
        ResizeHandle.ReleaseMouseCapture();
        // Bounds are reported once, on release, not on every move.
        BoundsChanged?.Invoke(_kind);
        e.Handled = true;
    }

    /// <summary>
    /// Any parse failure of the value falls through to the fallback, which must itself parse, or
    /// the exception escapes. Alpha is clamped to a byte, and the brush is frozen.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush CreateBrush(string value, string fallback, double opacityMultiplier = 1.0)
    {
        System.Windows.Media.Color color;
        try
        {
            color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value);
        }
        catch
        {
            color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fallback);
        }

        color.A = (byte)Math.Clamp(color.A * opacityMultiplier, 0, 255);
        var brush = new System.Windows.Media.SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr newStyle);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int newStyle);

    /// <summary>
    /// 64-bit processes call the Ptr entry points; 32-bit user32 exports only the plain ones, and
    /// the style flags used here fit in 32 bits for the ToInt32 narrowing.
    /// </summary>
    private static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
        => IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex) : new IntPtr(GetWindowLong32(hWnd, nIndex));

    private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr newStyle)
        => IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, nIndex, newStyle) : new IntPtr(SetWindowLong32(hWnd, nIndex, newStyle.ToInt32()));
}
