/*
 * Builds a diagnostic report and saves it as an indented JSON file in the given folder, creating
 * the folder if needed, then returns the new file's path. The report bundles the caller's iRacing
 * snapshot, the application, runtime and OS versions, and the most recent incidents and
 * race-control entries. WorkspacePersistence.Save does the writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalraTor;

public static class IRacingDiagnosticReportService
{
    public static string Export(
        string folder,
        IRacingDiagnosticSnapshot snapshot,
        IEnumerable<IncidentItem> incidents,
        IEnumerable<RaceControlLogEntry> raceControlLog)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(incidents);
        ArgumentNullException.ThrowIfNull(raceControlLog);
        Directory.CreateDirectory(folder);
        // The version comes from the entry assembly's informational version. If that is missing,
        // it falls back to the executing assembly's version number, and then to "Unbekannt".
        var version = System.Reflection.Assembly.GetEntryAssembly()
            ?.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .SingleOrDefault()?.InformationalVersion
            ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            ?? "Unbekannt";
        // Both lists are sorted newest first and then cut to 500. With 800 incidents, the 500 with
        // the latest Time are kept.
        var bundle = new IRacingDiagnosticBundle
        {
            GeneratedAtUtc = DateTime.UtcNow,
            ApplicationVersion = version,
            RuntimeVersion = Environment.Version.ToString(),
            OperatingSystem = Environment.OSVersion.VersionString,
            IRacing = snapshot,
            Incidents = incidents.OrderByDescending(item => item.Time).Take(500).ToList(),
            RaceControlLog = raceControlLog.OrderByDescending(item => item.Time).Take(500).ToList()
        };
        // The name joins a UTC timestamp to the second with a 32-hex-digit GUID, so two exports in
        // the same second still get different files. UtcNow is read again here, so the stamp can
        // differ slightly from GeneratedAtUtc.
        var path = Path.Combine(
            folder,
            $"iracing-diagnose-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json");
        WorkspacePersistence.Save(path, bundle, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        return path;
    }
}
