namespace BridaLor.Services;

// Firmware package description
public sealed class FirmwarePackage
{
    // Expected JSON schema version
    public int SchemaVersion { get; set; }

    // Expected hardware name
    public string Product { get; set; } = "";

    // Target device
    public string Device { get; set; } = "";

    // Firmware version to compare
    public string Version { get; set; } = "";

    // USB vendor and product IDs
    public int Vid { get; set; }
    /// <summary>
    /// Together with Vid, identifies which USB device the package is meant for.
    /// </summary>
    public int Pid { get; set; }

    // App firmware serial baud
    public int BaudRate { get; set; }

    // SHA-256 of exact HEX bytes (to checksum the firmware)
    public string FirmwareSha256 { get; set; } = "";

    // App-region firmware image
    public string FirmwareHex { get; set; } = "";

    // localized release notes
    public string ReleaseNotesDe { get; set; } = "";
    /// <summary>
    /// One field per language; both default to empty when absent from the JSON.
    /// </summary>
    public string ReleaseNotesEn { get; set; } = "";
}
