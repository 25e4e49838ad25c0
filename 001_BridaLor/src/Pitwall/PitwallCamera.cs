using BridaLor.Vision.Telemetry;

namespace BridaLor.Pitwall;

/// <summary>A camera of the sim's session info: group and camera number with a display label.</summary>
public sealed record PitwallCameraChoice(int Group, int Camera, string Label)
{
    public override string ToString() => Label;
}

/// <summary>The live camera kept before a replay jump, so "back to live" can restore it.</summary>
public sealed record PitwallCameraBookmark(string Session, int CarIdx, string Number, int Group, int Camera);

public static class PitwallCameraPolicy
{
    /// <summary>
    /// Null when a camera command for the car may go to the sim: the session is the one the pit
    /// wall expects, the frame is at most 2 s old, the car with that number is in the session and
    /// nobody on this machine sits in the car. Otherwise the reason for the refusal.
    /// </summary>
    public static string? Validate(VisionSessionSnapshot session, VisionTelemetryFrame frame,
        int carIdx, string? number, string expectedSession, DateTime now)
    {
        if (string.IsNullOrEmpty(session.SessionIdentity) || session.SessionIdentity != expectedSession)
            return "Die iRacing-Sitzung hat gewechselt.";
        if (now - frame.TimestampUtc > TimeSpan.FromSeconds(2))
            return "Keine aktuelle iRacing-Verbindung.";
        if (!session.Drivers.TryGetValue(carIdx, out var driver) || driver.CarNumber != number)
            return "Fahrzeug ist nicht in dieser Sitzung.";
        if (frame.LocalIsInCar == true)
            return "Kamerasteuerung ist gesperrt, solange hier jemand fährt.";
        return null;
    }
}

public static class PitwallReplaySpeed
{
    private static readonly int[] Speeds = [0, 1, 2, 4, 8, 16];

    /// <summary>The next replay speed up or down the steps 0 (paused), 1, 2, 4, 8, 16.</summary>
    public static int Step(int current, bool faster)
    {
        int index = Math.Max(0, Array.FindLastIndex(Speeds, speed => speed <= current));
        return Speeds[Math.Clamp(index + (faster ? 1 : -1), 0, Speeds.Length - 1)];
    }
}

public static class PitwallPlayback
{
    /// <summary>True while the sim plays a replay, so the frame shows the past and not live play.</summary>
    public static bool IsDelayed(VisionTelemetryFrame frame) => frame.IsReplay;

    /// <summary>The session time on screen: the replay's while a replay plays, else the live one.</summary>
    public static double Clock(VisionTelemetryFrame frame)
        => frame.IsReplay && frame.ReplaySessionTime is { } replay ? replay : frame.SessionTime;

    /// <summary>
    /// Null when the event can be replayed: it belongs to the current session, has a car number and
    /// a session time that live play has already passed, and the frame is at most 2 s old.
    /// </summary>
    public static string? ValidateReplay(VisionSessionSnapshot session, VisionTelemetryFrame frame,
        PitwallEvent entry, DateTime now)
    {
        if (string.IsNullOrEmpty(session.SessionIdentity) || entry.SessionIdentity != session.SessionIdentity)
            return "Das Ereignis gehört zu einer anderen Sitzung.";
        if (now - frame.TimestampUtc > TimeSpan.FromSeconds(2))
            return "Keine aktuelle iRacing-Verbindung.";
        if (string.IsNullOrWhiteSpace(entry.Number) || entry.SessionNumber < 0 ||
            !double.IsFinite(entry.SessionTime) || entry.SessionTime < 0 || entry.SessionTime > frame.SessionTime)
            return "Für dieses Ereignis gibt es keine Replay-Zeit.";
        return null;
    }

    /// <summary>The replay seek target in milliseconds, 4 s before the event.</summary>
    public static int SeekMilliseconds(double sessionTime)
        => (int)Math.Clamp((sessionTime - 4.0) * 1000.0, 0, int.MaxValue);
}
