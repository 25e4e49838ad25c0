using BridaLor.Dash;
using BridaLor.Models;
using BridaLor.Rumble;
using BridaLor.Services;
using BridaLor.Vision;

namespace BridaLor.Settings;

/// <summary>
/// Everything the hub saves, as one JSON document. A missing section reads as its default.
/// </summary>
public sealed class ApplicationSettings
{
    public bool MinimizeToTray { get; set; }

    /// <summary>
    /// "de" or "en"; null follows the Windows UI language.
    /// </summary>
    public string? Language { get; set; }

    /// <summary>
    /// The page MainWindow opens at the next start.
    /// </summary>
    public NavigationPage LastPage { get; set; }

    public VisionSettings? Vision { get; set; }

    public WindSettings Wind { get; set; } = new();

    public DashSettings Dash { get; set; } = new();

    /// <summary>
    /// The team room server the Pitwall joins planned rooms on.
    /// </summary>
    public string TeamServerAddress { get; set; } = "https://teamserver.example";

    /// <summary>
    /// The account service that signs in and grants the entitlements.
    /// </summary>
    public string AccountServiceAddress { get; set; } = "https://pitwall.example/account/";

    /// <summary>
    /// The update server: manifest.json for the app, firmware/{device}.json for device firmware.
    /// </summary>
    public string UpdateServerAddress { get; set; } = "https://pitwall.example/updates/";

    /// <summary>
    /// Where the chat overlay reads Twitch chat (IRC over WebSocket) and the YouTube Data API
    /// (ending in a slash).
    /// </summary>
    public string TwitchChatAddress { get; set; } = "wss://irc-ws.chat.twitch.tv:443";

    public string YouTubeApiAddress { get; set; } = "https://www.googleapis.com/youtube/v3/";

    /// <summary>
    /// The Hydro pump's power in percent and the button that pumps while held.
    /// </summary>
    public int HydroPumpPower { get; set; } = 100;

    public InputBinding HydroInputBinding { get; set; } = new();

    public Dictionary<RumbleEffectType, RumbleEffectSettings> RumbleEffects { get; set; } = new();
}
