/*
 * Exports the race-control workspace as a pair of reports with one timestamped base name: a
 * semicolon-separated spreadsheet file and a minimal hand-built PDF. Export sorts the race-control
 * log once and passes it to WriteCsv, which writes one quoted row per incident and then an
 * activity section, and to BuildLines, which produces plain text lines. WritePdf wraps those
 * lines, splits them into pages and writes the PDF objects together with their byte-offset
 * cross-reference table. Both files are written under temporary names that carry a transaction id,
 * then moved into place CSV first, and a failed PDF move deletes the CSV again.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace DalraTor;

public static class RaceReportService
{
    /// <summary>
    /// Returns the final paths in PDF, CSV order. The directory may already exist, because
    /// CreateDirectory accepts that, and a missing log is treated as empty.
    /// </summary>
    public static (string Pdf, string Csv) Export(
        string directory,
        RaceControlWorkspaceContext context,
        IEnumerable<RaceControlLogEntry>? raceControlLog = null)
    {
        Directory.CreateDirectory(directory);
        // The base name uses local time to the millisecond, and CreateUniqueBasePath appends a
        // counter when an earlier export already took that name.
        string basePath = CreateUniqueBasePath(directory, DateTime.Now);
        string csvPath = $"{basePath}.csv";
        string pdfPath = $"{basePath}.pdf";
        // A fresh GUID in "N" form (32 hex digits, no dashes) keeps the working files of
        // concurrent exports apart, even when they aim at the same final base path.
        string transaction = Guid.NewGuid().ToString("N");
        string csvWorkingPath = $"{csvPath}.{transaction}.tmp";
        string pdfWorkingPath = $"{pdfPath}.{transaction}.tmp";
        // Sorted once here so that the CSV activity section and the PDF activity section list
        // entries in the same time order.
        var orderedRaceControlLog = raceControlLog?.OrderBy(entry => entry.Time).ToArray()
            ?? Array.Empty<RaceControlLogEntry>();
        try
        {
            WriteCsv(csvWorkingPath, context.Incidents, orderedRaceControlLog);
            WritePdf(pdfWorkingPath, BuildLines(context, orderedRaceControlLog));
            // Both temporary artifacts are complete before the final names appear, so an
            // interrupted generation cannot leave a truncated but plausible report pair.
            File.Move(csvWorkingPath, csvPath);
            // The CSV is already at its final name at this point, so it is removed again if the
            // PDF cannot follow, and the original exception is rethrown.
            try
            {
                File.Move(pdfWorkingPath, pdfPath);
            }
            catch
            {
                if (File.Exists(csvPath))
                    File.Delete(csvPath);
                throw;
            }
        }
        finally
        {
            // On success both working files have been moved and nothing is left to delete. After a
            // failure this removes whichever temporary file is still present.
            if (File.Exists(csvWorkingPath))
                File.Delete(csvWorkingPath);
            if (File.Exists(pdfWorkingPath))
                File.Delete(pdfWorkingPath);
        }
        return (pdfPath, csvPath);
    }

    /// <summary>
    /// A candidate is taken only when neither its .csv nor its .pdf name exists, so both files
    /// always share a base. For example, if X.csv exists the next candidate is X_2, then X_3,
    /// because the suffix starts at 2.
    /// </summary>
    private static string CreateUniqueBasePath(string directory, DateTime timestamp)
    {
        string baseName = $"Calnevo-Rennbericht_{timestamp:yyyy-MM-dd_HH-mm-ss-fff}";
        string basePath = Path.Combine(directory, baseName);
        string candidate = basePath;
        int suffix = 2;

        while (File.Exists($"{candidate}.csv") || File.Exists($"{candidate}.pdf"))
            candidate = $"{basePath}_{suffix++}";

        return candidate;
    }

    /// <summary>
    /// The column order in the header must match the order of the Cell calls below. Every field
    /// passes through Cell, so separators, quotes and line breaks inside values stay within one
    /// quoted field.
    /// </summary>
    private static void WriteCsv(
        string path,
        IEnumerable<IncidentItem> incidents,
        IReadOnlyList<RaceControlLogEntry> raceControlLog)
    {
        var lines = new List<string>
        {
            "Zeit;Session;ID;Runde;Fahrer;Fahrzeug;Meldung;Erkennung;Konfidenz;Begründung;Beteiligte;Untersuchungsnotizen;ReplayPrüfpunkte;Reko;Status;Entscheidung;FinalisiertDurch;Finalisierungsart;Stimmberechtigte;AbgegebeneStimmen;MehrheitErforderlich;FührendeEntscheidung;FührendeStimmen;FinalisiertZeit;StrafversandZustand;StrafversandID;StrafversandBeginn;StrafversandDurch;AnIRacingGesendet;Strafbefehl;Versandstatus;StrafeZeit;BestätigtDurch;BestätigtZeit;Entscheidungsnotiz"
        };

        // Null participant, note and evidence lists count as empty. Notes and replay bookmarks are
        // sorted by time and joined with " | " into a single cell. Without a FinalDecision the
        // basis cell is empty and the vote counts are written as 0.
        lines.AddRange(incidents.Select(i =>
            string.Join(";",
                Cell(i.DisplayTime),
                Cell(i.SessionKey),
                Cell(i.Id),
                Cell(i.Lap),
                Cell(i.DriverName),
                Cell(i.Cars),
                Cell(i.Type),
                Cell(i.ConfidenceText),
                Cell(i.Confidence.ToString(CultureInfo.InvariantCulture)),
                Cell(i.Evidence),
                Cell(string.Join(
                    " | ",
                    (i.Participants ?? new List<IncidentParticipant>()).Select(participant => participant.DisplayName))),
                Cell(string.Join(
                    " | ",
                    (i.InvestigationNotes ?? new List<InvestigationNote>())
                        .OrderBy(note => note.Time)
                        .Select(note => $"{note.Time:HH:mm:ss} {note.Author}: {note.Text}"))),
                Cell(string.Join(
                    " | ",
                    (i.ReplayEvidence ?? new List<ReplayEvidenceBookmark>())
                        .OrderBy(evidence => evidence.CapturedAt)
                        .Select(FormatEvidence))),
                Cell(i.AssignedTo),
                Cell(i.Status),
                Cell(i.Decision),
                Cell(i.FinalizedBy),
                Cell(i.FinalDecision is null ? "" : i.FinalDecision.LeaderOverride ? "LEITERENTSCHEIDUNG" : "MEHRHEIT"),
                Cell(
                    (i.FinalDecision?.EligibleStewards ?? 0).ToString(CultureInfo.InvariantCulture)),
                Cell(
                    (i.FinalDecision?.VotesCast ?? 0).ToString(CultureInfo.InvariantCulture)),
                Cell(
                    (i.FinalDecision?.RequiredVotes ?? 0).ToString(CultureInfo.InvariantCulture)),
                Cell(i.FinalDecision?.LeadingDecision ?? ""),
                Cell(
                    (i.FinalDecision?.LeadingVotes ?? 0).ToString(CultureInfo.InvariantCulture)),
                Cell(i.FinalDecision?.FinalizedAt.ToString("dd.MM.yyyy HH:mm:ss") ?? ""),
                Cell(i.PenaltyDispatchState),
                Cell(i.PenaltyDispatchRequestId),
                Cell(i.PenaltyDispatchStartedAt?.ToString("dd.MM.yyyy HH:mm:ss") ?? ""),
                Cell(i.PenaltyDispatchBy),
                Cell(i.PenaltyApplied ? "JA" : "NEIN"),
                Cell(i.PenaltyCommand),
                Cell(i.PenaltyStatus),
                Cell(i.PenaltyAppliedAt?.ToString("dd.MM.yyyy HH:mm:ss") ?? ""),
                Cell(i.PenaltyConfirmedBy),
                Cell(i.PenaltyConfirmedAt?.ToString("dd.MM.yyyy HH:mm:ss") ?? ""),
                Cell(i.Notes)
            )));

        // The activity log follows the incident rows after one blank line, under its own title
        // line and its own header row.
        lines.Add("");
        lines.Add("RENNLEITUNGS-AKTIVITÄTEN");
        lines.Add("Zeit;Bediener;Kategorie;Details");
        lines.AddRange(raceControlLog.Select(entry =>
            string.Join(
                ";",
                Cell(entry.Time.ToString("dd.MM.yyyy HH:mm:ss")),
                Cell(entry.Actor),
                Cell(entry.Category),
                Cell(entry.Details))));

        // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs detect
        // UTF-8 and show the umlauts in the headers correctly.
        File.WriteAllLines(path, lines, new UTF8Encoding(true));
    }

    /// <summary>
    /// Builds the PDF text in the same order as the CSV content: a summary header, then one block
    /// per incident sorted by Time, then the activity log. Empty optional fields produce no line at
    /// all.
    /// </summary>
    private static List<string> BuildLines(
        RaceControlWorkspaceContext context,
        IReadOnlyList<RaceControlLogEntry> raceControlLog)
    {
        RaceControlSnapshot? snapshot = context.Snapshot;
        var lines = new List<string>
        {
            "CALNEVO RENNLEITUNGSBERICHT",
            $"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm:ss}",
            "Strecke: " + (snapshot?.TrackName ?? "Keine Session"),
            $"Session: {snapshot?.SessionState ?? "Unbekannt"} | Fahrzeuge: {snapshot?.Cars.Count ?? 0}",
            $"Meldungen: {context.Incidents.Count} | Offen: {context.Incidents.Count(i => i.Status != "GESCHLOSSEN")}",
            ""
        };

        foreach (IncidentItem incident in context.Incidents.OrderBy(i => i.Time))
        {
            lines.Add($"{incident.DisplayTime}  {incident.Id}  Runde {incident.Lap}  {incident.Cars} {incident.DriverName}");
            lines.Add($"  {incident.Type} | {incident.ConfidenceText} | {incident.Status} | {incident.AssignedTo}");
            if (!string.IsNullOrWhiteSpace(incident.Evidence))
                lines.Add("  Erkennung: " + incident.Evidence);
            // Participants are listed only when there is at least one, joined with commas on one
            // line.
            if ((incident.Participants ?? new List<IncidentParticipant>()).Count > 0)
                lines.Add(
                    "  Beteiligte: "
                    + string.Join(
                        ", ",
                        (incident.Participants ?? new List<IncidentParticipant>())
                            .Select(participant => participant.DisplayName)));
            foreach (var note in (incident.InvestigationNotes ?? new List<InvestigationNote>())
                         .OrderBy(note => note.Time))
                lines.Add($"  Untersuchung {note.Time:HH:mm:ss} · {note.Author}: {note.Text}");
            foreach (var evidence in (incident.ReplayEvidence ?? new List<ReplayEvidenceBookmark>())
                         .OrderBy(evidence => evidence.CapturedAt))
                lines.Add("  Replay-Prüfpunkt: " + FormatEvidence(evidence));
            if (!string.IsNullOrWhiteSpace(incident.Decision))
                lines.Add("  Entscheidung: " + incident.Decision);
            if (!string.IsNullOrWhiteSpace(incident.FinalizedBy))
                lines.Add("  Finalisiert durch: " + incident.FinalizedBy);
            if (incident.FinalDecision is { } finalDecision)
            {
                string basis = finalDecision.LeaderOverride ? "Leiterentscheidung" : "Mehrheit";
                lines.Add(
                    $"  Finalisierung: {basis} · {finalDecision.VotesCast}/{finalDecision.EligibleStewards} Stimmen · benötigt {finalDecision.RequiredVotes} · führend {finalDecision.LeadingDecision} ({finalDecision.LeadingVotes}) · {finalDecision.FinalizedAt:dd.MM.yyyy HH:mm:ss}");
            }
            if (!string.IsNullOrWhiteSpace(incident.PenaltyDispatchState))
                lines.Add(
                    $"  Strafversand: {incident.PenaltyDispatchState} | {incident.PenaltyDispatchBy} | {incident.PenaltyDispatchStartedAt:dd.MM.yyyy HH:mm:ss} | {incident.PenaltyDispatchRequestId}");
            if (incident.PenaltyApplied)
                lines.Add($"  An iRacing gesendet: {incident.PenaltyCommand} um {incident.PenaltyAppliedAt:HH:mm:ss} | {incident.PenaltyStatus}");
            if (!string.IsNullOrWhiteSpace(incident.PenaltyConfirmedBy))
                lines.Add($"  In iRacing bestätigt: {incident.PenaltyConfirmedBy} um {incident.PenaltyConfirmedAt:HH:mm:ss}");
            // Votes are listed in stored order, one line per steward.
            foreach (var v in incident.Votes ?? new List<StewardVote>())
                lines.Add("  Stimme " + v.Steward + ": " + v.Decision);
            if (!string.IsNullOrWhiteSpace(incident.Notes))
                lines.Add("  Notiz: " + incident.Notes);
            foreach (var entry in (incident.AuditTrail ?? new List<IncidentAuditEntry>())
                         .OrderBy(entry => entry.Time))
                lines.Add("  Protokoll " + entry.DisplayText);
            // A blank line separates each incident block from the next.
            lines.Add("");
        }

        lines.Add("RENNLEITUNGS-AKTIVITÄTEN");
        // An empty log still gets its section title, followed by a placeholder line.
        if (raceControlLog.Count == 0)
        {
            lines.Add("  Keine zusätzlichen Befehle protokolliert.");
        }
        else
        {
            foreach (RaceControlLogEntry entry in raceControlLog)
                lines.Add("  " + entry.DisplayText);
        }

        return lines;
    }

    /// <summary>
    /// Serialises one replay bookmark as a single line. The CSV writer and the PDF builder both use
    /// it, so the two reports show identical bookmark text. The pre-roll uses the format "0.#", so
    /// 3 becomes "3" and 4.5 stays "4.5".
    /// </summary>
    private static string FormatEvidence(ReplayEvidenceBookmark evidence)
        => $"{evidence.CapturedAt:dd.MM.yyyy HH:mm:ss} {evidence.Author}; "
           + $"Session {evidence.SessionNumber} @ {FormatSeconds(evidence.IncidentSessionTimeSeconds)}; "
           + $"Replay-Ziel {FormatSeconds(evidence.RequestedReplayTimeSeconds)} ({evidence.PreRollSeconds:0.#} s Vorlauf); "
           + $"Live-Telemetrieprobe {FormatSeconds(evidence.LiveTelemetrySampleSeconds)}; "
           + $"#{evidence.CarNumber} {evidence.DriverName}; "
           + $"Kamera {evidence.CameraGroup}/{evidence.CameraNumber} {evidence.CameraName}"
           + (string.IsNullOrWhiteSpace(evidence.Note) ? "" : "; Notiz: " + evidence.Note);

    /// <summary>
    /// Negative times are clamped to zero. For example, 3725.5 becomes "01:02:05.500".
    /// </summary>
    private static string FormatSeconds(double seconds)
        => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"hh\:mm\:ss\.fff");

    /// <summary>
    /// Writes a PDF 1.4 file that uses only the built-in Helvetica font and text operators. Each
    /// page gets a page object and a content stream.
    /// </summary>
    internal static void WritePdf(string path, IReadOnlyList<string> sourceLines)
    {
        // Umlauts and ß are spelled out as ASCII. The backslash is escaped before the parentheses
        // so that the backslashes added for parentheses are not doubled. Any other non-ASCII
        // character becomes "?" when encoded as ASCII.
        string PdfText(string value) =>
            value.Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue")
                .Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue")
                .Replace("ß", "ss")
                .Replace("\\", "\\\\")
                .Replace("(", "\\(")
                .Replace(")", "\\)");

        // Lines are wrapped at 92 characters and grouped 48 per page. With 13-point leading from
        // y=800, the last line sits near y=176.
        string[][] pages = sourceLines
            .SelectMany(line => WrapLine(line, 92))
            .ToArray()
            .Chunk(48)
            .ToArray();
        // Empty input still produces one page, and that page shows only the title line.
        int pageCount = Math.Max(1, pages.Length);
        var objects = new List<string> { "", "" };
        // Object numbers: 1 is the catalog, 2 the page tree, page i is 3+2i with content 4+2i, and
        // the font comes last. With two pages, the pages are 3 and 5, the contents 4 and 6, and
        // the font 7. List index k holds object k+1.
        int fontId = 3 + pageCount * 2;

        for (int i = 0; i < pageCount; i++)
        {
            int contentId = 3 + i * 2 + 1;
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 {fontId} 0 R >> >> /Contents {contentId} 0 R >>");
            string[] lines = pages.Length == 0 ? new[] { "CALNEVO RENNLEITUNGSBERICHT" } : pages[i];
            var content = new StringBuilder("BT /F1 10 Tf 42 800 Td 13 TL ");
            foreach (string line in lines)
                content.Append('(').Append(PdfText(line)).Append(") Tj T* ");
            // Td moves relative to the start of the line after the last text line, so the page
            // number lands 470 points to the right and 8 points lower, in 8-point type.
            content.Append($"/F1 8 Tf 470 -8 Td (Seite {i + 1} / {pageCount}) Tj ");
            content.Append("ET");
            string page = content.ToString();
            // The Length is the ASCII byte count, which matches the bytes Write emits for this
            // content.
            objects.Add($"<< /Length {Encoding.ASCII.GetByteCount(page)} >>\nstream\n{page}\nendstream");
        }

        // Slots 0 and 1 were reserved before the loop so the catalog and page tree keep object
        // numbers 1 and 2.
        objects[0] = "<< /Type /Catalog /Pages 2 0 R >>";
        objects[1] = $"<< /Type /Pages /Count {pageCount} /Kids [{string.Join(" ", Enumerable.Range(0, pageCount).Select(i => $"{3 + i * 2} 0 R"))}] >>";
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");

        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes);
        }

        Write("%PDF-1.4\n");
        // The leading 0 stands for object 0, the free head of the xref table. Every other entry is
        // the byte position where that object's header begins.
        var offsets = new List<long> { 0 };
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(stream.Position);
            Write($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        long xref = stream.Position;
        // Every entry line is exactly 20 bytes: a 10-digit offset, a 5-digit generation, a type
        // letter, a space and a newline, as the xref format requires.
        Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (long offset in offsets.Skip(1))
            Write(offset.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
        // startxref gives the byte offset of the "xref" keyword that was recorded above.
        Write($"trailer << /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
    }

    /// <summary>
    /// Continuation lines take the original leading whitespace, capped at 4 spaces.
    /// </summary>
    private static IEnumerable<string> WrapLine(string line, int width)
    {
        if (line.Length <= width)
        {
            yield return line;
            yield break;
        }

        string indent = new string(' ', Math.Min(4, line.TakeWhile(char.IsWhiteSpace).Count()));
        string remaining = line;
        bool isFirst = true;
        while (remaining.Length > width)
        {
            // The search looks back for a space at or before index width. If there is none, or it
            // lies before width/2 (46 for width 92), the line is cut hard at width. For example,
            // with a last space at 30 the cut falls at 92.
            int split = remaining.LastIndexOf(' ', width);
            if (split < width / 2)
                split = width;
            yield return (isFirst ? "" : indent) + remaining[..split].TrimEnd();
            remaining = remaining[split..].TrimStart();
            isFirst = false;
        }
        if (remaining.Length > 0)
            yield return (isFirst ? "" : indent) + remaining;
    }

    /// <summary>
    /// A value is quoted and inner quotes are doubled. If it starts, after leading whitespace, with
    /// =, +, - or @, an apostrophe is prefixed so that spreadsheets show it as text. For example,
    /// -5 s becomes "'-5 s" and null becomes "".
    /// </summary>
    internal static string Cell(string? value)
    {
        string text = value ?? "";
        string trimmed = text.TrimStart();
        bool spreadsheetFormula = trimmed.Length > 0
            && trimmed[0] is '=' or '+' or '-' or '@';
        if (spreadsheetFormula)
            text = "'" + text;

        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
