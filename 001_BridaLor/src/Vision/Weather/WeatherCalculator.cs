using BridaLor.Vision.Telemetry;

namespace BridaLor.Vision.Weather;

public sealed record WeatherSnapshot(
    bool IsConnected, double TrackTemperatureCelsius, double AirTemperatureCelsius, double PrecipitationPercent, string TrackWetness,
    double RelativeHumidityPercent, double WindSpeedKph, double WindDirectionDegrees, string WindDirectionLabel, string SkyCondition, bool WeatherDeclaredWet);

/// <summary>
/// Turns the sim's weather values into display units: fractions into percent, m/s into km/h and
/// the wind's radians into degrees and a compass point.
/// </summary>
public static class WeatherCalculator
{
    private static readonly string[] CompassPoints = ["N", "NO", "O", "SO", "S", "SW", "W", "NW"];

    public static WeatherSnapshot Calculate(VisionTelemetryFrame frame)
    {
        if (!frame.IsConnected)
        {
            return new WeatherSnapshot(false, 0, 0, 0, string.Empty, 0, 0, 0, string.Empty, string.Empty, false);
        }

        double degrees = (frame.WindDirection * 180 / Math.PI % 360 + 360) % 360;
        return new WeatherSnapshot(true, frame.TrackTemperature, frame.AirTemperature, frame.Precipitation * 100, frame.TrackWetness,
            frame.RelativeHumidity * 100, frame.WindVelocity * 3.6, degrees, CompassPoints[(int)Math.Round(degrees / 45) % 8], frame.Skies, frame.WeatherDeclaredWet);
    }
}
