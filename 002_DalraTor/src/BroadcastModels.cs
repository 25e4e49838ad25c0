/*
 * Plain data models for a race-control tool: overlay widget and timing-tower settings, incident
 * participants, investigation notes, replay evidence bookmarks, steward votes, final decisions,
 * audit and log entries, live acceptance sessions, car and camera lists, driver notes and room
 * messages with their members. Nearly every class is a bag of settable or init-only properties
 * with initializers, so a new instance and a deserialized one both start from usable values.
 * Read-only display properties are computed from the stored fields on each read and marked
 * JsonIgnore, so they never enter serialized JSON. RoomMessage holds many nullable payload fields,
 * so one message shape can carry a vote, a note, a snapshot, a camera list or a member list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalraTor;

/// <summary>
/// Appearance settings for one broadcast widget; string fields default to "Preset" or empty, and
/// the Show flags all start true.
/// </summary>
public sealed class BroadcastWidgetSettings
{
    public bool UseCustomText { get; set; }
    public double Opacity { get; set; } = 1d;
    public double BackgroundOpacity { get; set; } = 1d;
    public string Shape { get; set; } = "Preset";
    public string Background { get; set; } = "";
    public string HeaderBackground { get; set; } = "";
    public string HeaderColor { get; set; } = "";
    public string TextColor { get; set; } = "";
    public string DetailColor { get; set; } = "";
    public string ValueBackground { get; set; } = "";
    public string ValueColor { get; set; } = "";
    public string BorderColor { get; set; } = "";
    /// <summary>
    /// BorderWidth and Padding start at -1 rather than 0, so a stored 0 stays distinguishable from
    /// the untouched default.
    /// </summary>
    public double BorderWidth { get; set; } = -1;
    public double Padding { get; set; } = -1;
    public double HeaderHeight { get; set; } = 23;
    public double CornerRadius { get; set; } = 8;
    public double Slant { get; set; } = 10;
    public double FontScale { get; set; } = 1;
    public string FontFamily { get; set; } = "Preset";
    public string FontStyle { get; set; } = "Preset";
    public string FontWeight { get; set; } = "Preset";
    public string TextAlignment { get; set; } = "Preset";
    public string NameMode { get; set; } = "Full";
    public bool ShowHeader { get; set; } = true;
    public bool ShowMain { get; set; } = true;
    public bool ShowDetail { get; set; } = true;
    public bool ShowValue { get; set; } = true;
    public bool ShowNumber { get; set; } = true;
    public bool ShowClass { get; set; } = true;
    public bool ShowLap { get; set; } = true;
    public string ValueText { get; set; } = "";
    public string LogoPath { get; set; } = "";
    public string ImageFit { get; set; } = "Uniform";
    public double LogoWidth { get; set; } = 60;
    public bool ShowMapCars { get; set; } = true;
    public string MapLabels { get; set; } = "None";
    public double MapStrokeWidth { get; set; } = 3;
    public double MapMarkerSize { get; set; } = 10;
    /// <summary>
    /// The map car limit starts at 64.
    /// </summary>
    public int MapMaxCars { get; set; } = 64;
}

/// <summary>
/// Appearance and column settings for the timing tower.
/// </summary>
public sealed class TimingTowerSettings
{
    public string Shape { get; set; } = "Preset";
    public string Accent { get; set; } = "";
    public string Background { get; set; } = "";
    public string NameBackground { get; set; } = "";
    public string TextColor { get; set; } = "";
    public string NumberBackground { get; set; } = "";
    public string NumberColor { get; set; } = "";
    public string GapBackground { get; set; } = "";
    public string GapColor { get; set; } = "";
    /// <summary>
    /// The three width properties have no initializer and so start at 0.
    /// </summary>
    public double NameWidth { get; set; }
    public double NumberWidth { get; set; }
    public double GapWidth { get; set; }
    public string LogoPath { get; set; } = "";
    public string NameMode { get; set; } = "Preset";
    public string GapMode { get; set; } = "Preset";
    public double RowHeight { get; set; } = 20;
    public double FontSize { get; set; } = 14;
    public int MaxRows { get; set; } = 32;
    public double RowSpacing { get; set; } = 1;
    public double Slant { get; set; } = 9;
    public double CornerRadius { get; set; } = 4;
    public double LogoHeight { get; set; } = 65;
    /// <summary>
    /// ShowBadge and ShowGap are nullable, so an unset value (null) is kept apart from an explicit
    /// false.
    /// </summary>
    public bool? ShowBadge { get; set; }
    public bool? ShowGap { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate or add without a null
    /// check.
    /// </summary>
    public List<string> ColumnOrder { get; set; } = [];
    public bool ShowHeader { get; set; } = true;
    public bool ShowClock { get; set; } = true;
    public bool ShowPosition { get; set; } = true;
    public bool ShowNumber { get; set; } = true;
    public bool ShowName { get; set; } = true;
    public bool ShowPit { get; set; } = true;
    public bool ShowClass { get; set; }
    public bool ShowLastLap { get; set; }
    public bool ShowBestLap { get; set; }
    public bool ClassColors { get; set; } = true;
}

public sealed class IncidentParticipant
{
    /// <summary>
    /// CarIdx starts at -1, a value outside the non-negative indices a car list uses.
    /// </summary>
    public int CarIdx { get; set; } = -1;
    public string CarNumber { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => $"#{CarNumber} · {DriverName}";
}

public sealed class InvestigationNote
{
    /// <summary>
    /// Each constructed note gets a fresh id in the "N" format (32 hex digits, no hyphens);
    /// deserialization can overwrite it with the stored id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Author { get; set; } = "Rennleitung";
    public string Text { get; set; } = "";
    /// <summary>
    /// DateTime.Now is local time, and the display texts below show only its time of day.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;
    public double ReplayTimeSeconds { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayText => $"{Time:HH:mm:ss} · {Author}\n{Text}";
}

/// <summary>
/// Records a replay moment tied to one car and one camera, with the session and replay times it was
/// taken from.
/// </summary>
public sealed class ReplayEvidenceBookmark
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Author { get; set; } = "Rennleitung";
    public DateTime CapturedAt { get; set; } = DateTime.Now;
    public string SessionKey { get; set; } = "";
    public int SessionNumber { get; set; }
    public int CarIdx { get; set; } = -1;
    public string CarNumber { get; set; } = "";
    public string DriverName { get; set; } = "";

    public double IncidentSessionTimeSeconds { get; set; }

    public double RequestedReplayTimeSeconds { get; set; }

    public double LiveTelemetrySampleSeconds { get; set; }

    public double PreRollSeconds { get; set; }
    public int CameraGroup { get; set; }
    public int CameraNumber { get; set; }
    public string CameraName { get; set; } = "";
    public string Note { get; set; } = "";

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayText =>
        $"{CapturedAt:HH:mm:ss} · {Author} · Replay {FormatTime(RequestedReplayTimeSeconds)}\n" +
        $"#{CarNumber} {DriverName} · {CameraName}{(string.IsNullOrWhiteSpace(Note) ? "" : " · " + Note)}";

    /// <summary>
    /// Negative seconds are clamped to 0; 3725.5 formats as "01:02:05.500". The hh part shows only
    /// the hours component, so 90000 seconds (25 hours) shows as "01:00:00.000".
    /// </summary>
    private static string FormatTime(double seconds)
        => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"hh\:mm\:ss\.fff");
}

public sealed class StewardVote
{
    public string Steward { get; set; } = "";
    public string Decision { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTime Time { get; set; } = DateTime.Now;
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayText => $"{Time:HH:mm:ss} · {Steward} · {Decision}";
}

/// <summary>
/// Stores the outcome of a steward decision together with the vote counts it rests on.
/// </summary>
public sealed class FinalDecisionRecord
{
    public DateTime FinalizedAt { get; set; } = DateTime.Now;
    public string FinalizedBy { get; set; } = "";
    public string Decision { get; set; } = "";
    public string LeadingDecision { get; set; } = "";
    public int EligibleStewards { get; set; }
    public int VotesCast { get; set; }
    public int RequiredVotes { get; set; }
    public int LeadingVotes { get; set; }
    public bool MajorityMatched { get; set; }
    public bool LeaderOverride { get; set; }
    public string Justification { get; set; } = "";
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayText => LeaderOverride
        ? $"LEITERENTSCHEIDUNG · {FinalizedBy} · {VotesCast}/{EligibleStewards} Stimmen"
        : $"MEHRHEITSENTSCHEIDUNG · {FinalizedBy} · {LeadingVotes}/{EligibleStewards}";
}

public sealed class IncidentAuditEntry
{
    public DateTime Time { get; set; } = DateTime.Now;
    public string Actor { get; set; } = "SYSTEM";
    public string Action { get; set; } = "AKTUALISIERT";
    public string Details { get; set; } = "";
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayText => $"{Time:HH:mm:ss} · {Actor} · {Action}{(string.IsNullOrWhiteSpace(Details) ? "" : " · " + Details)}";
}

public sealed class RaceControlLogEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Time { get; set; } = DateTime.Now;
    public string Actor { get; set; } = "SYSTEM";
    public string Category { get; set; } = "AKTION";
    public string Details { get; set; } = "";
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayText => $"{Time:HH:mm:ss} · {Actor} · {Category} · {Details}";
}

public sealed class LiveAcceptanceSession
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime StartedAt { get; set; } = DateTime.Now;
    public DateTime? CompletedAt { get; set; }
    public DateTime LastEvaluatedAt { get; set; } = DateTime.Now;
    public string Operator { get; set; } = "Rennleitung";
    public string TrackName { get; set; } = "";
    public string SessionKey { get; set; } = "";
    /// <summary>
    /// An ObservableCollection raises change notifications when checks are added or removed.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<LiveAcceptanceCheck> Checks { get; set; } = [];

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsComplete => CompletedAt.HasValue;

    [System.Text.Json.Serialization.JsonIgnore]
    public int Passed => Checks.Count(check => check.Status == "BESTANDEN");

    [System.Text.Json.Serialization.JsonIgnore]
    public int Required => Checks.Count(check => check.Required);
}

/// <summary>
/// An immutable per-car snapshot: all properties are init-only, so values are set once when the
/// item is created.
/// </summary>
public sealed class RaceCarItem
{
    public int CarIdx { get; init; }
    public string Number { get; init; } = "";
    public string Driver { get; init; } = "";
    public int Position { get; init; }
    public int ClassPosition { get; init; }
    public string CarClass { get; init; } = "";
    public string CarModel { get; init; } = "";
    public string TeamName { get; init; } = "";
    public string Country { get; init; } = "";
    public string ClassColor { get; init; } = "";
    public int Lap { get; init; }
    public double LapDistance { get; init; }
    public bool OnPitRoad { get; init; }
    public int TrackLocation { get; init; }
    public double SpeedKph { get; init; }
    public double LastLapTime { get; init; }
    public double BestLapTime { get; init; }
    public double F2Time { get; init; }
    public int FastRepairsUsed { get; init; }
    public uint? SessionFlags { get; init; }
    /// <summary>
    /// Defaults to true, so a car counts as having a valid track position unless the creator sets
    /// false.
    /// </summary>
    public bool HasValidTrackPosition { get; init; } = true;
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => $"P{Position:00}  #{Number}  {Driver}";
}

public sealed class CameraGroupItem
{
    public int Number { get; init; }
    public string Name { get; init; } = "Kamera";
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => $"{Number:00} · {Name}";
}

public sealed class CameraItem
{
    public string GroupName { get; init; } = "Kameragruppe";
    public int GroupNumber { get; init; }
    public int Number { get; init; }
    public string Name { get; init; } = "Kamera";
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => GroupName + " · " + Name;
}

public sealed class DriverNote
{
    public string CarNumber { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public string UpdatedBy { get; set; } = "";
    /// <summary>
    /// Revision starts at 0 and is stored as a long alongside UpdatedAt and UpdatedBy.
    /// </summary>
    public long Revision { get; set; }
}

public sealed class StewardOption
{
    public string Name { get; init; } = "";
    public string Role { get; init; } = "Rennkommission";
    /// <summary>The room member's id; empty for the local steward without a room.</summary>
    public string UserId { get; init; } = "";
    /// <summary>
    /// Text is the name and role joined with " · ".
    /// </summary>
    public override string ToString() => Name + " · " + Role;
}

/// <summary>
/// The envelope for all room traffic; Type defaults to "activity", and the payload fields a message
/// does not use stay null or empty.
/// </summary>
public sealed class RoomMessage
{
    public string Type { get; set; } = "activity";
    public string Sender { get; set; } = "Bediener";
    public string Text { get; set; } = "";
    public DateTime Time { get; set; } = DateTime.Now;
    public string Command { get; set; } = "";
    public string CarNumber { get; set; } = "";
    public IncidentItem? Incident { get; set; }
    public string RequestId { get; set; } = "";
    public string SenderId { get; set; } = "";
    public string SenderRole { get; set; } = "";
    public string TargetId { get; set; } = "";
    public string NewRole { get; set; } = "";
    public List<RoomParticipant>? Members { get; set; }
    /// <summary>
    /// Nullable, so a message can leave success unset instead of reporting false.
    /// </summary>
    public bool? Success { get; set; }
    public bool SenderIsOwner { get; set; }
    public bool SenderIsIRacingHost { get; set; }
    public bool SenderIsDecisionAuthority { get; set; }
    public bool IRacingConnected { get; set; }
    public bool RemoteCommandsEnabled { get; set; }
    public ReplayControlCommand? ReplayControl { get; set; }
    public List<CameraItem>? Cameras { get; set; }
    public RaceControlSnapshot? RaceSnapshot { get; set; }
    public DriverNote? DriverNote { get; set; }
    public List<DriverNote>? DriverNotes { get; set; }
    public InvestigationNote? InvestigationNote { get; set; }
    public ReplayEvidenceBookmark? ReplayEvidence { get; set; }
    public string IncidentId { get; set; } = "";
    public IncidentParticipant? IncidentParticipant { get; set; }
    public StewardVote? Vote { get; set; }
    public List<IncidentItem>? IncidentSnapshot { get; set; }
    public List<RaceControlLogEntry>? RaceControlLogSnapshot { get; set; }
    public string ProjectName { get; set; } = "";
    public string SnapshotId { get; set; } = "";
    public int SnapshotIndex { get; set; }
    public int SnapshotCount { get; set; }
    public string OwnerToken { get; set; } = "";
    public string ParticipantToken { get; set; } = "";
    /// <summary>
    /// Unlike the other string fields, ClaimId defaults to null rather than empty.
    /// </summary>
    public string? ClaimId { get; set; }
    public bool CompareReviewRevision { get; set; }
    public long ExpectedReviewRevision { get; set; }
    public IncidentDecisionRecord? DecisionRecord { get; set; }
}

public sealed class RoomParticipant
{
    /// <summary>
    /// Role defaults to "Beobachter" for a member whose role has not been set.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "Beobachter";
    public bool IsOwner { get; set; }
    public bool IRacingConnected { get; set; }
    public bool IsIRacingHost { get; set; }
    public bool IsDecisionAuthority { get; set; }
    public bool RemoteCommandsEnabled { get; set; }
    /// <summary>
    /// Builds the member label from flags: owner adds "RAUM-HOST", decision authority adds
    /// "ENTSCHEIDUNGSRECHT", and an iRacing host adds "IRACING-HOST · FERNBEFEHLE" with "AN" or
    /// "GESPERRT". "IRACING BEREIT" appears only for a connected member who is not the host, e.g.
    /// an owner host with remote commands on reads "Name · Role · RAUM-HOST · IRACING-HOST ·
    /// FERNBEFEHLE AN".
    /// </summary>
    public override string ToString() => $"{Name} · {Role}{(IsOwner ? " · RAUM-HOST" : "")}{(IsDecisionAuthority ? " · ENTSCHEIDUNGSRECHT" : "")}{(IsIRacingHost ? " · IRACING-HOST · FERNBEFEHLE " + (RemoteCommandsEnabled ? "AN" : "GESPERRT") : (IRacingConnected ? " · IRACING BEREIT" : ""))}";
}
