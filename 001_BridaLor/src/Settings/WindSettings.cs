namespace BridaLor.Settings;

/// <summary>
/// The Wind page's and WindController's saved settings, stored as ApplicationSettings.Wind.
/// </summary>
public sealed class WindSettings
{
}
