/*
 * Keeps the vision settings panel's visible feedback in step with its state. It highlights the
 * card of the selected widget kind in that widget's theme accent, writes the slider readouts as
 * rounded text with units, and picks a translated hint for the performance mode. It also turns
 * color text into WPF colors or frozen brushes. Both color helpers catch every conversion error
 * and return the fallback the caller passes in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BridaLor.Vision;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using UiButton = System.Windows.Controls.Button;
using DataGrid = System.Windows.Controls.DataGrid;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using DataGridRowDetailsVisibilityMode = System.Windows.Controls.DataGridRowDetailsVisibilityMode;
using ListBox = System.Windows.Controls.ListBox;

namespace BridaLor.Views;

public partial class VisionView : UserControl
{
    private VisionWidgetKind GetSelectedPreviewKind()
    {
        return _selectedWidgetKind;
    }

    private void UpdateSelectedWidgetCard()
    {
        // Each card border is paired with its widget kind; a kind not listed here is never
        // highlighted.
        var cards = new (Border Border, VisionWidgetKind Kind)[]
        {
            (RelativeWidgetCard, VisionWidgetKind.Relative),
            (StandingsWidgetCard, VisionWidgetKind.Standings),
            (TrackMapWidgetCard, VisionWidgetKind.TrackMap),
            (FuelWidgetCard, VisionWidgetKind.FuelCalculator),
            (DeltaBarWidgetCard, VisionWidgetKind.DeltaBar),
            (WeatherWidgetCard, VisionWidgetKind.Weather),
            (IncidentBarWidgetCard, VisionWidgetKind.IncidentBar),
            (RejoinHelperWidgetCard, VisionWidgetKind.RejoinHelper),
            (StreamChatWidgetCard, VisionWidgetKind.StreamChat)
        };
        // If the theme's accent text does not parse, this fixed fallback color is used instead.
        var accentColor = ParseColor(_visionSettings.GetThemeForWidget(_selectedWidgetKind).AccentColor, Media.Color.FromRgb(0xFF, 0x3D, 0x2E));

        foreach (var card in cards)
        {
            var selected = card.Kind == _selectedWidgetKind;
            // All nine cards are restyled on every call with fresh brushes, so the previously
            // selected card reverts to the neutral gray border and gradient.
            card.Border.BorderBrush = new SolidColorBrush(selected ? accentColor : Media.Color.FromRgb(0x4A, 0x4A, 0x4A));
            card.Border.BorderThickness = selected ? new Thickness(1.4) : new Thickness(1);
            card.Border.Background = new LinearGradientBrush(
                selected ? Media.Color.FromRgb(0x37, 0x16, 0x1B) : Media.Color.FromRgb(0x30, 0x30, 0x30),
                selected ? Media.Color.FromRgb(0x14, 0x11, 0x15) : Media.Color.FromRgb(0x1B, 0x1B, 0x1B),
                new Point(0, 0),
                new Point(1, 1));
        }
    }

    private void UpdateValueLabels()
    {
        // The "0" format rounds to a whole number, so 72.6 shows as "73 %"; the laps readout keeps
        // one decimal, so 2.36 shows as "2.4".
        OpacityValueText.Text = $"{OpacitySlider.Value:0} %";
        CornerRadiusValueText.Text = $"{CornerRadiusSlider.Value:0} px";
        FontScaleValueText.Text = $"{FontScaleSlider.Value:0} %";
        SecondaryFontScaleValueText.Text = $"{SecondaryFontScaleSlider.Value:0} %";
        RowHeightValueText.Text = $"{RowHeightSlider.Value:0} px";
        FuelWarningPercentValueText.Text = $"{FuelWarningPercentSlider.Value:0} %";
        FuelWarningLapsValueText.Text = $"{FuelWarningLapsSlider.Value:0.0}";
        FuelLevelBarHeightValueText.Text = $"{FuelLevelBarHeightSlider.Value:0} px";
    }

    private void UpdatePerformanceHint()
    {
        // Any mode other than Eco or Smooth, including undefined enum values, gets the recommended
        // hint.
        PerformanceHintText.Text = _visionSettings.PerformanceMode switch
        {
            VisionPerformanceMode.Eco => VisionUiTranslator.Translate("Minimale Last für schwächere Systeme und viele Widgets."),
            VisionPerformanceMode.Smooth => VisionUiTranslator.Translate("Maximale Flüssigkeit. Höhere GPU- und CPU-Last."),
            _ => VisionUiTranslator.Translate("Empfohlen: niedrige Last bei flüssigen Daten.")
        };
    }

    private void SetResourceBrushColor(string resourceKey, Media.Color color)
    {
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush read-only. Replacing the dictionary entry, rather than changing
        // an existing brush, lets dynamic resource lookups pick up the new color.
        brush.Freeze();
        Resources[resourceKey] = brush;
    }

    private static string NormalizeColorText(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        // For example, " ff3d2e" becomes "#FF3D2E", so stored text has one uniform shape.
        var normalized = value.Trim().ToUpperInvariant();
        if (!normalized.StartsWith('#'))
        {
            normalized = '#' + normalized;
        }

        try
        {
            // The conversion only validates; the normalized text is returned, not the parsed
            // color.
            _ = (Media.Color)Media.ColorConverter.ConvertFromString(normalized);
            return normalized;
        }
        catch
        {
            return fallback;
        }
    }

    private static Media.Color ParseColor(string? value, Media.Color fallback)
    {
        try
        {
            // Null becomes an empty string and so takes the same fallback path as unparseable
            // text. No '#' is added here, so named colors parse as well.
            return (Media.Color)Media.ColorConverter.ConvertFromString(value ?? string.Empty);
        }
        catch
        {
            return fallback;
        }
    }
}
