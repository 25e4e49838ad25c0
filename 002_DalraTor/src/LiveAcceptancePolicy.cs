/*
 * Runs a live acceptance test as a fixed checklist and exports the result. Start builds a session
 * holding every defined check as open. Repeated Evaluate calls then turn diagnostic snapshots,
 * incident lists, the race-control log and a readiness report into check statuses, touching only
 * the automatic checks. CanComplete and Complete stop the run only when every required check has
 * passed, and after that Evaluate leaves the session unchanged. LiveAcceptanceReportService writes
 * a finished or unfinished session as a JSON bundle plus a PDF, using temporary files and renames
 * so that half-written output is not left at the final paths.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.Json;

namespace DalraTor;

/// <summary>
/// Pure acceptance logic. Every transition is explicit and evidence-based; there is no
/// "success" path that can be reached automatically by time alone.
/// </summary>
public static class LiveAcceptancePolicy
{
    /// <summary>
    /// These three values are the only statuses the policy writes, and ManualStatuses lists them
    /// for manual entry.
    /// </summary>
    public const string Open = "OFFEN";
    public const string Passed = "BESTANDEN";
    public const string Failed = "FEHLGESCHLAGEN";

    /// <summary>
    /// Automatic marks checks that Evaluate decides from data. The others are visual or manual
    /// checks that Evaluate never changes.
    /// </summary>
    private sealed record AcceptanceDefinition(string Key, string Name, bool Automatic);

    /// <summary>
    /// The order here becomes the order of session.Checks, and so the order of the report. Keys
    /// must stay unique and must match the literals passed to MarkLatched and SetCurrent, because
    /// Find throws when a key is missing.
    /// </summary>
    private static readonly AcceptanceDefinition[] Definitions =
    [
        new("preflight", "Rennleitungs-Check vollständig bereit", true),
        new("telemetry", "Live-Telemetrie unter 2 Sekunden", true),
        new("session", "Eindeutige iRacing-Session und Fahrerdaten", true),
        new("track-map", "Passende Streckenkarte geladen", true),
        new("camera-catalog", "iRacing-Kamerakatalog empfangen", true),
        new("incident-detection", "Live-Vorfall automatisch erkannt", true),
        new("replay-jump", "Replay-Sprung zum Vorfall ausgeführt", true),
        new("replay-transport", "Replay Play/Pause/Suche/Geschwindigkeit ausgeführt", true),
        new("camera-switch", "Kamera auf ausgewählten Fahrer geschaltet", true),
        new("admin-command", "iRacing-Admin- oder Fahrerkommando an Simulator übertragen", true),
        new("private-message", "Private iRacing-Nachricht an Simulator übertragen", true),
        new("command-errors", "Keine offenen Befehls- oder Replayfehler", true),
        new("visible-replay", "Replay-Zeitpunkt und beteiligte Fahrzeuge sichtbar korrekt", false),
        new("visible-penalty", "Strafe/Nachricht im iRacing-Server sichtbar korrekt", false),
        new("visible-session-command", "Session-, Grid-, Track- oder Safety-Car-Befehl im iRacing-Server sichtbar korrekt", false),
        new("reconnect", "Mehr-PC-Verbindungsabbruch und Wiederaufnahme geprüft", false),
        new("host-failover", "Host-Ausfall, Rollen- und Entscheidungsübergabe geprüft", false),
        new("monitor-1", "Hauptfenster auf einem Monitor geprüft", false),
        new("monitor-2", "Hauptfenster plus eine Zusatzfläche geprüft", false),
        new("monitor-3", "Drei Zusatzflächen auf mehreren Monitoren geprüft", false),
        new("scaling", "Windows-Skalierung 100 %, 125 % und 150 % geprüft", false),
    ];

    /// <summary>
    /// The optional startedAt is used for both StartedAt and LastEvaluatedAt, which makes tests
    /// repeatable. When it is null, each field reads DateTime.Now separately. A blank operator name
    /// falls back to a default label.
    /// </summary>
    public static LiveAcceptanceSession Start(string operatorName, IRacingDiagnosticSnapshot diagnostic, DateTime? startedAt = null)
    {
        var session = new LiveAcceptanceSession
        {
            StartedAt = startedAt ?? DateTime.Now,
            LastEvaluatedAt = startedAt ?? DateTime.Now,
            Operator = string.IsNullOrWhiteSpace(operatorName) ? "Rennleitung" : operatorName.Trim(),
            TrackName = diagnostic.TrackName,
            SessionKey = diagnostic.SessionKey
        };
        // Every check is created as required. Only completion through Complete checks Required, so
        // all of these checks count towards finishing the run.
        foreach (var definition in Definitions)
            session.Checks.Add(new LiveAcceptanceCheck { Key = definition.Key, Name = definition.Name, Automatic = definition.Automatic, Required = true });
        return session;
    }

    /// <summary>
    /// Meant to be called again and again during the run. Latched checks keep their pass, while the
    /// session, error and preflight checks are worked out again from the current inputs on every
    /// call.
    /// </summary>
    public static void Evaluate(
        LiveAcceptanceSession session,
        IRacingDiagnosticSnapshot diagnostic,
        IEnumerable<IncidentItem> incidents,
        IEnumerable<RaceControlLogEntry> raceControlLog,
        string readinessReport,
        DateTime? evaluatedAt = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(diagnostic);
        // Runs before the completion check, so a session loaded from storage that is missing
        // definitions is padded out before any Find call.
        EnsureDefinitions(session);
        if (session.CompletedAt is not null) return;

        var now = evaluatedAt ?? DateTime.Now;
        session.LastEvaluatedAt = now;
        // A session started before iRacing delivered a key or track adopts the first non-blank
        // values it sees. After that the key stays fixed and is used to detect session changes.
        if (string.IsNullOrWhiteSpace(session.SessionKey) && !string.IsNullOrWhiteSpace(diagnostic.SessionKey))
            session.SessionKey = diagnostic.SessionKey;
        if (string.IsNullOrWhiteSpace(session.TrackName) && !string.IsNullOrWhiteSpace(diagnostic.TrackName))
            session.TrackName = diagnostic.TrackName;

        // Only log entries and incidents from this run count, so evidence from before StartedAt
        // can never pass a check.
        var runEntries = raceControlLog.Where(entry => entry.Time >= session.StartedAt).ToArray();
        var liveIncidents = incidents.Where(incident => incident.Time >= session.StartedAt && incident.Source.Contains("iRacing", StringComparison.OrdinalIgnoreCase)).ToArray();

        // The age must lie between 0 and 2 seconds inclusive. A null or negative age fails the
        // pattern, so telemetry stays open.
        var telemetryFresh = diagnostic.IsConnected
            && diagnostic.TelemetryAgeSeconds is >= 0 and <= 2;
        MarkLatched(session, "telemetry", telemetryFresh,
            telemetryFresh ? $"Live · Alter {diagnostic.TelemetryAgeSeconds:0.0} s" : "Noch keine frische Live-Telemetrie im Abnahmelauf", now);

        var sessionKnown = !string.IsNullOrWhiteSpace(diagnostic.SessionKey) && diagnostic.SessionNumber >= 0 &&
                           diagnostic.KnownDriverCount > 0 && diagnostic.Cars.Count > 0;
        // A key that differs from the adopted one forces a failure, even over an earlier pass. If
        // a later snapshot shows the original key again, the else branch runs and sets the check
        // back to Passed or Open.
        if (!string.IsNullOrWhiteSpace(session.SessionKey) && !string.IsNullOrWhiteSpace(diagnostic.SessionKey) &&
            !session.SessionKey.Equals(diagnostic.SessionKey, StringComparison.Ordinal))
        {
            SetCurrent(session, "session", Failed, $"Sessionwechsel erkannt: {session.SessionKey} → {diagnostic.SessionKey}", now);
        }
        else
            MarkLatched(session, "session", sessionKnown,
                sessionKnown ? $"Session {diagnostic.SessionNumber} · {diagnostic.KnownDriverCount} Fahrer · {diagnostic.Cars.Count} Fahrzeuge" : "Session oder Fahrerdaten fehlen", now);

        MarkLatched(session, "track-map", !string.IsNullOrWhiteSpace(diagnostic.TrackMapKey),
            string.IsNullOrWhiteSpace(diagnostic.TrackMapKey) ? "Keine Kartenkennung empfangen" : $"{diagnostic.TrackName} · {diagnostic.TrackMapKey}", now);
        MarkLatched(session, "camera-catalog", diagnostic.CameraGroups.Count > 0 && diagnostic.Cameras.Count > 0,
            $"{diagnostic.CameraGroups.Count} Gruppen · {diagnostic.Cameras.Count} Kameras", now);
        // Max is only reached when the array is non-empty, because the zero case takes the
        // fallback text.
        MarkLatched(session, "incident-detection", liveIncidents.Length > 0,
            liveIncidents.Length == 0 ? "Noch keine automatische Live-Meldung" : $"{liveIncidents.Length} Live-Meldung(en), zuletzt {liveIncidents.Max(item => item.Time):HH:mm:ss}", now);

        // The replay and camera checks match text fragments inside REPLAY-category details.
        // Changing the wording of those log messages can stop these checks from passing.
        var replayEntries = runEntries.Where(entry => entry.Category.Equals("REPLAY", StringComparison.OrdinalIgnoreCase)).ToArray();
        MarkLatched(session, "replay-jump", replayEntries.Any(entry => entry.Details.Contains("Vorfall", StringComparison.OrdinalIgnoreCase)),
            Evidence(replayEntries, entry => entry.Details.Contains("Vorfall", StringComparison.OrdinalIgnoreCase), "Noch kein bestätigter Replay-Sprung"), now);
        // The evidence text shown for this check uses its own filter, separate from the pass
        // condition, so the displayed entry can differ from the one that passed it.
        MarkLatched(session, "replay-transport", replayEntries.Any(entry => entry.Details.Contains("Geschwindigkeit", StringComparison.OrdinalIgnoreCase)
            || entry.Details.Contains("pause", StringComparison.OrdinalIgnoreCase) || entry.Details.Contains("play", StringComparison.OrdinalIgnoreCase)
            || entry.Details.Contains("Runde", StringComparison.OrdinalIgnoreCase) || entry.Details.Contains("Vorfallstelle", StringComparison.OrdinalIgnoreCase)),
            Evidence(replayEntries, entry => !entry.Details.Contains("Kamera auf", StringComparison.OrdinalIgnoreCase) && !entry.Details.StartsWith("Vorfall ", StringComparison.OrdinalIgnoreCase), "Noch keine bestätigte Replay-Steuerung"), now);
        MarkLatched(session, "camera-switch", replayEntries.Any(entry => entry.Details.Contains("Kamera auf", StringComparison.OrdinalIgnoreCase)),
            Evidence(replayEntries, entry => entry.Details.Contains("Kamera auf", StringComparison.OrdinalIgnoreCase), "Noch kein bestätigter Kamerawechsel"), now);

        var iracingEntries = runEntries.Where(entry => entry.Category.Equals("IRACING-BEFEHL", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Within IRACING-BEFEHL entries, a leading '!' after trimming counts as an admin or driver
        // command, and a leading '/' counts as a private message.
        MarkLatched(session, "admin-command", iracingEntries.Any(entry => entry.Details.TrimStart().StartsWith('!')),
            Evidence(iracingEntries, entry => entry.Details.TrimStart().StartsWith('!'), "Noch kein bestätigter Admin-/Fahrerbefehl"), now);
        MarkLatched(session, "private-message", iracingEntries.Any(entry => entry.Details.TrimStart().StartsWith('/')),
            Evidence(iracingEntries, entry => entry.Details.TrimStart().StartsWith('/'), "Noch keine bestätigte private Nachricht"), now);

        // Not latched: if any of the three error categories appears since StartedAt, the check
        // fails on each evaluation while the log still holds that entry. For example, two errors
        // give the text "2 Fehler · zuletzt: " followed by the details of the newest one.
        var errors = runEntries.Where(entry => entry.Category.Equals("IRACING-BEFEHL FEHLER", StringComparison.OrdinalIgnoreCase)
            || entry.Category.Equals("REPLAY FEHLER", StringComparison.OrdinalIgnoreCase)
            || entry.Category.Equals("PROTOKOLL-FEHLER", StringComparison.OrdinalIgnoreCase)).ToArray();
        SetCurrent(session, "command-errors", errors.Length == 0 ? Passed : Failed,
            errors.Length == 0 ? "Keine Fehler seit Beginn des Abnahmelaufs" : $"{errors.Length} Fehler · zuletzt: {errors.OrderByDescending(entry => entry.Time).First().Details}", now);

        // Only the leading phrase of the report is tested. Preflight can only be Passed or Open,
        // never Failed, and the details show the report's first non-empty line.
        var readinessReady = readinessReport.StartsWith("BEREIT FÜR DIE LIVE-ABNAHME", StringComparison.OrdinalIgnoreCase);
        SetCurrent(session, "preflight", readinessReady ? Passed : Open, FirstLine(readinessReport, "Rennleitungs-Check noch nicht vollständig"), now);
    }

    /// <summary>
    /// Failures are reported before open checks, so a session that has both gives only the failure
    /// reason. Each reason names at most the first three checks, for example "5 Prüfung(en)
    /// fehlgeschlagen: A, B, C".
    /// </summary>
    public static bool CanComplete(LiveAcceptanceSession session, out string reason)
    {
        var failed = session.Checks.Where(check => check.Required && check.Status == Failed).ToArray();
        if (failed.Length > 0)
        {
            reason = $"{failed.Length} Prüfung(en) fehlgeschlagen: {string.Join(", ", failed.Take(3).Select(check => check.Name))}";
            return false;
        }
        // Any status other than Passed or Failed counts as open here, including null or unexpected
        // values.
        var open = session.Checks.Where(check => check.Required && check.Status != Passed && check.Status != Failed).ToArray();
        if (open.Length > 0)
        {
            reason = $"{open.Length} Prüfung(en) noch offen: {string.Join(", ", open.Take(3).Select(check => check.Name))}";
            return false;
        }
        reason = "Alle Pflichtprüfungen bestanden.";
        return true;
    }

    /// <summary>
    /// Manual checks that passed without a timestamp get the completion time as their evidence
    /// time. Setting CompletedAt then freezes the session against later Evaluate calls.
    /// </summary>
    public static bool Complete(LiveAcceptanceSession session, DateTime? completedAt, out string reason)
    {
        if (!CanComplete(session, out reason)) return false;
        var now = completedAt ?? DateTime.Now;
        foreach (var check in session.Checks.Where(check => !check.Automatic && check.Status == Passed && check.EvidenceAt is null))
            check.EvidenceAt = now;
        session.CompletedAt = now;
        return true;
    }

    public static readonly string[] ManualStatuses = [Open, Passed, Failed];

    /// <summary>
    /// Adds any missing definitions by key and keeps existing checks with their statuses. Completed
    /// sessions are not padded out, but a null list is still replaced with an empty one.
    /// </summary>
    private static void EnsureDefinitions(LiveAcceptanceSession session)
    {
        session.Checks ??= [];
        if (session.CompletedAt is not null) return;
        foreach (var definition in Definitions)
        {
            if (session.Checks.Any(check => check.Key.Equals(definition.Key, StringComparison.Ordinal))) continue;
            session.Checks.Add(new LiveAcceptanceCheck { Key = definition.Key, Name = definition.Name, Automatic = definition.Automatic, Required = true });
        }
    }

    /// <summary>
    /// Once Passed, a check keeps its status and details. Until then each call overwrites it with
    /// either Passed or Open, never Failed.
    /// </summary>
    private static void MarkLatched(LiveAcceptanceSession session, string key, bool passed, string details, DateTime now)
    {
        if (Find(session, key).Status == Passed) return;
        SetCurrent(session, key, passed ? Passed : Open, details, now);
    }
    private static void SetCurrent(LiveAcceptanceSession session, string key, string status, string details, DateTime now)
    {
        var check = Find(session, key);
        check.Status = status; check.Details = details;
        // The evidence time is cleared whenever the status is not Passed, so it always refers to
        // the most recent pass.
        check.EvidenceAt = status == Passed ? now : null;
    }
    private static LiveAcceptanceCheck Find(LiveAcceptanceSession session, string key) => session.Checks.First(check => check.Key.Equals(key, StringComparison.Ordinal));
    private static string Evidence(IEnumerable<RaceControlLogEntry> entries, Func<RaceControlLogEntry, bool> predicate, string fallback)
    {
        // Picks the newest matching entry by Time and formats it as "HH:mm:ss · details". The
        // fallback is used when nothing matches.
        var entry = entries.Where(predicate).OrderByDescending(item => item.Time).FirstOrDefault();
        return entry is null ? fallback : $"{entry.Time:HH:mm:ss} · {entry.Details}";
    }
    /// <summary>
    /// A null or whitespace-only text, or one whose first line trims to empty, yields the fallback.
    /// </summary>
    private static string FirstLine(string text, string fallback) => (text ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() is { Length: > 0 } first ? first : fallback;
}

/// <summary>
/// This is what is serialised into the JSON file: the session, the diagnostic snapshot and the log
/// excerpt. GeneratedAt is set when the object is built.
/// </summary>
public sealed class LiveAcceptanceReportBundle
{
    public int FormatVersion { get; set; } = 1;
    public DateTime GeneratedAt { get; set; } = DateTime.Now;
    public string ApplicationVersion { get; set; } = "";
    public string OperatingSystem { get; set; } = "";
    public LiveAcceptanceSession Acceptance { get; set; } = null!;
    public IRacingDiagnosticSnapshot IRacing { get; set; } = null!;
    public List<RaceControlLogEntry> RaceControlLog { get; set; } = [];
}

public static class LiveAcceptanceReportService
{
    /// <summary>
    /// Returns the final paths, and files there are only replaced through the rename steps below.
    /// Any exception from writing or moving propagates to the caller after the temporary files are
    /// cleaned up.
    /// </summary>
    public static (string PdfPath, string JsonPath) Export(string directory, LiveAcceptanceSession session, IRacingDiagnosticSnapshot diagnostic, IEnumerable<RaceControlLogEntry> raceControlLog)
    {
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(diagnostic);
        Directory.CreateDirectory(directory);
        // Prefers the entry assembly's informational version, then the numeric version of this
        // assembly, then a fixed placeholder.
        var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(LiveAcceptanceReportService).Assembly.GetName().Version?.ToString() ?? "Unbekannt";
        // The name combines the start time with up to eight characters of the session Id.
        // Exporting the same session again targets the same paths and overwrites them.
        var baseName = $"Calnevo-Live-Abnahme_{session.StartedAt:yyyy-MM-dd_HH-mm-ss}_{session.Id[..Math.Min(8, session.Id.Length)]}";
        var pdfPath = Path.Combine(directory, baseName + ".pdf");
        var jsonPath = Path.Combine(directory, baseName + ".json");
        // A fresh token per export keeps concurrent exports to the same base name from sharing
        // temporary files.
        var token = Guid.NewGuid().ToString("N");
        var pdfTempPath = pdfPath + "." + token + ".tmp";
        var jsonTempPath = jsonPath + "." + token + ".tmp";
        // Keeps only entries since the run started, in time order, capped at the newest 1000.
        var entries = raceControlLog.Where(entry => entry.Time >= session.StartedAt).OrderBy(entry => entry.Time).TakeLast(1000).ToArray();
        var bundle = new LiveAcceptanceReportBundle
        {
            ApplicationVersion = version, OperatingSystem = Environment.OSVersion.VersionString,
            Acceptance = session, IRacing = diagnostic, RaceControlLog = [.. entries]
        };
        try
        {
            File.WriteAllText(jsonTempPath, JsonSerializer.Serialize(bundle, new JsonSerializerOptions { WriteIndented = true }));
            RaceReportService.WritePdf(pdfTempPath, BuildLines(bundle));
            // Commit the diagnostic bundle first, then atomically switch the PDF that operators open.
            File.Move(jsonTempPath, jsonPath, true);
            // If the PDF cannot be moved into place, the JSON that was just committed is deleted,
            // so a JSON without its matching PDF is not left behind.
            try { File.Move(pdfTempPath, pdfPath, true); }
            catch { if (File.Exists(jsonPath)) File.Delete(jsonPath); throw; }
        }
        finally
        {
            // Removes any temporary file that was not moved, whether the export succeeded or
            // failed.
            if (File.Exists(jsonTempPath)) File.Delete(jsonTempPath);
            if (File.Exists(pdfTempPath)) File.Delete(pdfTempPath);
        }
        return (pdfPath, jsonPath);
    }

    private static List<string> BuildLines(LiveAcceptanceReportBundle bundle)
    {
        var session = bundle.Acceptance;
        // A session counts as completed only once CompletedAt is set, whatever the individual
        // check statuses are.
        var complete = session.CompletedAt.HasValue;
        var lines = new List<string>
        {
            "CALNEVO RENNLEITUNG · LIVE-ABNAHMEPROTOKOLL",
            "Status: " + (complete ? "ABGESCHLOSSEN" : "NICHT ABGESCHLOSSEN"),
            "Version: " + bundle.ApplicationVersion,
            $"Beginn: {session.StartedAt:dd.MM.yyyy HH:mm:ss}",
            $"Letzte Auswertung: {session.LastEvaluatedAt:dd.MM.yyyy HH:mm:ss}",
            "Abschluss: " + (session.CompletedAt?.ToString("dd.MM.yyyy HH:mm:ss") ?? "offen"),
            "Bediener: " + session.Operator,
            "Strecke: " + session.TrackName,
            "Session: " + session.SessionKey,
            $"Ergebnis: {session.Passed}/{session.Required} Pflichtprüfungen bestanden",
            ""
        };
        foreach (var check in session.Checks)
        {
            // Each check shows its status and whether it is decided automatically (AUTO) or by
            // visual check (SICHT), followed by indented details, an optional note and the
            // evidence time.
            lines.Add($"[{check.Status}] {(check.Automatic ? "AUTO" : "SICHT")} · {check.Name}");
            lines.Add("  " + check.Details);
            if (!string.IsNullOrWhiteSpace(check.Note)) lines.Add("  Notiz: " + check.Note);
            if (check.EvidenceAt is DateTime evidence) lines.Add($"  Nachweis: {check.EvidenceAt:dd.MM.yyyy HH:mm:ss}");
        }
        lines.Add("");
        lines.Add("RENNLEITUNGS-PROTOKOLL SEIT TESTBEGINN");
        // Lists the log excerpt already trimmed by Export, one DisplayText per line.
        if (bundle.RaceControlLog.Count == 0) lines.Add("  Keine Einträge.");
        else foreach (var entry in bundle.RaceControlLog) lines.Add("  " + entry.DisplayText);
        return lines;
    }
}
