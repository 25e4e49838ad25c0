namespace BridaLor.Pitwall;

/// <summary>The sim's weather readings for the pit wall; null where the sim sent none.</summary>
public sealed record PitwallWeatherData(float? AirTemperature, float? TrackTemperature, float? RelativeHumidity,
    float? Precipitation, float? WindVelocity, float? WindDirection, string Skies, string TrackWetness, bool? DeclaredWet);
