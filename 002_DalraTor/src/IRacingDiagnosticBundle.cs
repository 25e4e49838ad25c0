namespace DalraTor;

/// <summary>
/// Paquet exporté par iRacing Diagnostic: un instantané avec ses trames, plus
/// le ou les incidents et les logs Race Control ciblés par le document.
/// </summary>
public sealed class IRacingDiagnosticBundle {
    /// <summary>
    /// Bump this number when the exported shape changes, so readers can tell packages apart.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;
    public string ApplicationVersion { get; set; } = "";
    public string RuntimeVersion { get; set; } = "";
    public string OperatingSystem { get; set; } = "";
    /// <summary>
    /// Stays null when the package holds only incidents and logs, with no telemetry snapshot.
    /// </summary>
    public IRacingDiagnosticSnapshot? IRacing { get; set; }
    public List<IncidentItem> Incidents { get; set; } = new();
    public List<RaceControlLogEntry> RaceControlLog { get; set; } = new();
}
