using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using BridaLor.Models;
using BridaLor.Services;
using BridaLor.Telemetry;
using BridaLor.Vision;
using BridaLor.Vision.Telemetry;

namespace BridaLor.Views;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

public partial class VisionView
{
    /// <summary>Class colours of the standings, in slot order; the overlay falls back to the same six.</summary>
    private static readonly string[] DefaultClassColors = ["#FFFF3D2E", "#FF00D084", "#FF1E88FF", "#FFFFC400", "#FFB15CFF", "#FF00CDEB"];
    private static readonly string[] FuelMetricKeys = ["CurrentFuel", "AveragePerLap", "FuelRemaining", "RefuelNeeded"];
    private static readonly string[] WeatherMetricKeys = ["Precipitation", "TrackWetness", "Humidity", "WindSpeed", "WindDirection", "SkyCondition", "TrackTemperature", "AirTemperature"];

    private DispatcherTimer _liveApplyTimer;
    private DispatcherTimer _driverPreviewTimer;

    /// <summary>
    /// Gives the preview's texts the selected theme's colours and its secondary font scale: the
    /// header, footer and column lines are the muted ones, the driver rows the primary ones. Each
    /// text keeps its first size as its base, so repeated calls do not compound the scale.
    /// </summary>
    private void ApplyPreviewTypography()
    {
        if (_previewBaseFontSizes.Count == 0)
        {
            _previewMutedTextBlocks.UnionWith([RelativePreviewConnectionText, RelativePreviewFooterText, StandingsPreviewConnectionText, StandingsPreviewAverageHeaderText, StandingsPreviewFooterText, FuelPreviewConnectionText, FuelPreviewFooterText, WeatherPreviewConnectionText, WeatherPreviewFooterText]);
            _previewPrimaryTextBlocks.UnionWith([RelativePreviewDriver1Text, RelativePreviewDriver2Text, PreviewDriverNameText, RelativePreviewDriver4Text, RelativePreviewDriver5Text, StandingsPreviewDriver1Text, StandingsPreviewDriver2Text, StandingsPreviewDriver3Text]);
            foreach (var block in _previewMutedTextBlocks.Concat(_previewPrimaryTextBlocks))
            {
                _previewBaseFontSizes[block] = block.FontSize;
            }
        }
        var secondaryScale = _visionSettings.GetThemeForWidget(_selectedWidgetKind).SecondaryFontScale;
        foreach (var (block, baseSize) in _previewBaseFontSizes)
        {
            var muted = _previewMutedTextBlocks.Contains(block);
            block.SetResourceReference(TextBlock.ForegroundProperty, muted ? "VisionMutedBrush" : "VisionTextBrush");
            block.FontSize = muted ? baseSize * secondaryScale : baseSize;
        }
    }

    /// <summary>
    /// Shows the standings preview's average-lap column when the widget shows it, and paints the
    /// second row with the alternating row colour at its opacity when alternating rows are on.
    /// </summary>
    private void ApplyTablePreviewOptions()
    {
        var standings = GetWidget(VisionWidgetKind.Standings);
        StandingsPreviewAverageHeaderText.Visibility = standings.ShowAverageLapColumn ? Visibility.Visible : Visibility.Collapsed;
        var row = ParseColor(standings.AlternatingRowColor, Colors.White);
        row.A = (byte)Math.Clamp(row.A * standings.AlternatingRowOpacity, 0, 255);
        StandingsPreviewDriver2Text.Background = standings.AlternatingRowsEnabled ? new SolidColorBrush(row) : Brushes.Transparent;
    }
}
