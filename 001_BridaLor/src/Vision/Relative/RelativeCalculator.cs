/*
 * Builds the rows of a relative-timing board for one telemetry frame, using driver and class
 * metadata from the last session snapshot passed to UpdateSession. Calculate picks a reference car
 * and places every other listed car at a signed fraction of a lap from it, wrapped into ±0.5. It
 * then works out lap differences, time gaps and class colour slots for each car and keeps the
 * nearest cars ahead and behind. CreateEntry fills each row with positions from the frame, falling
 * back to session data, plus pit and out-lap state and estimated iRating changes. The session
 * snapshot and the pit tracker persist between calls, so UpdateSession should run before frames
 * that need driver data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BridaLor.Vision.Telemetry;

namespace BridaLor.Vision.Relative;

/// <summary>
/// Calculates relative timing from session metadata and the current high-rate frame.
/// </summary>
public sealed class RelativeCalculator
{
    /// <summary>
    /// Starts as Empty and is never null, because UpdateSession replaces null with Empty, so
    /// Calculate can read drivers and flags without null checks.
    /// </summary>
    private VisionSessionSnapshot _session = VisionSessionSnapshot.Empty;
    private readonly VisionPitStatusTracker _pitStatusTracker = new();

    public void UpdateSession(VisionSessionSnapshot session)
    {
        _session = session ?? VisionSessionSnapshot.Empty;
    }

    public RelativeSnapshot Calculate(VisionTelemetryFrame frame, int visibleRows)
    {
        if (!frame.IsConnected || frame.CarLapDistancePercent == null)
        {
            // The tracker is fed on every frame, including disconnected ones, before the early
            // return, so its out-lap state keeps following the frame sequence.
            _pitStatusTracker.Update(frame);
            return RelativeSnapshot.Disconnected;
        }

        _pitStatusTracker.Update(frame);

        float[] lapDistance = frame.CarLapDistancePercent;
        int playerCarIdx = frame.PlayerCarIdx >= 0 ? frame.PlayerCarIdx : _session.PlayerCarIdx;
        int referenceCarIdx = FindReferenceCarIdx(frame, lapDistance, playerCarIdx);
        if (referenceCarIdx < 0)
        {
            // No car has a usable position, so this returns a connected snapshot with no rows
            // rather than the disconnected one.
            return new RelativeSnapshot(true, _session.IsRaceSession, [], frame.TimestampUtc);
        }

        // This covers the case where the player is the reference, has no usable lap distance and
        // is in the pits. The session's pit track distance is then used as the origin with lap 0,
        // and estimated track times are turned off for gaps.
        bool usePitTrackPosition = referenceCarIdx == playerCarIdx &&
                                  !HasValidTrackPosition(playerCarIdx, lapDistance) &&
                                  IsValidPitTrackDistance(_session.PlayerPitTrackDistancePercent);
        int referenceLap = usePitTrackPosition ? 0 : GetValue(frame.CarLap, referenceCarIdx);
        double referenceDistance = usePitTrackPosition
            ? NormalizeLapDistance((float)_session.PlayerPitTrackDistancePercent)
            : NormalizeLapDistance(lapDistance[referenceCarIdx]);
        if (referenceDistance < 0)
        {
            return RelativeSnapshot.Disconnected;
        }

        // A reference car missing from the session gives a lap time of 0 and class id 0, so
        // CalculateRelativeTime falls back to the other car's lap time or 90 seconds.
        double referenceEstimatedLapTime = _session.Drivers.TryGetValue(referenceCarIdx, out VisionDriverInfo? referenceDriver)
            ? referenceDriver.EstimatedLapTimeSeconds
            : 0d;
        int referenceClassId = referenceDriver?.CarClassId ?? 0;
        // Colour slots for other classes: the reference class is left out, and the rest are ranked
        // by their fastest estimated lap above 1 second. The fastest gets slot 1 and all later
        // classes get slot 2. For example, with best laps of 100s, 110s (the reference) and 120s,
        // the 100s class gets 1 and the 120s class gets 2. Classes with no usable lap time sort
        // last as double.MaxValue.
        Dictionary<int, int> classColorSlots = _session.Drivers.Values
            .Where(driver => !driver.IsPaceCar && !driver.IsSpectator)
            .GroupBy(driver => driver.CarClassId)
            .Select(group => new
            {
                ClassId = group.Key,
                EstimatedLapTime = group
                    .Where(driver => driver.EstimatedLapTimeSeconds > 1)
                    .Select(driver => driver.EstimatedLapTimeSeconds)
                    .DefaultIfEmpty(double.MaxValue)
                    .Min()
            })
            .Where(item => item.ClassId != referenceClassId)
            .OrderBy(item => item.EstimatedLapTime)
            .ThenBy(item => item.ClassId)
            .Select((item, index) => new { item.ClassId, Slot = Math.Min(index + 1, 2) })
            .ToDictionary(item => item.ClassId, item => item.Slot);

        var candidates = new List<Candidate>(lapDistance.Length);

        for (int carIdx = 0; carIdx < lapDistance.Length; carIdx++)
        {
            // Only cars listed in the session and not pace cars or spectators become candidates,
            // so array slots without a driver are skipped.
            if (!_session.Drivers.TryGetValue(carIdx, out VisionDriverInfo? driver) ||
                driver.IsPaceCar ||
                driver.IsSpectator)
            {
                continue;
            }

            double distance = usePitTrackPosition && carIdx == referenceCarIdx
                ? referenceDistance
                : NormalizeLapDistance(lapDistance[carIdx]);
            if (distance < 0)
            {
                continue;
            }

            int lap = usePitTrackPosition && carIdx == referenceCarIdx
                ? referenceLap
                : GetValue(frame.CarLap, carIdx, referenceLap);
            double relativeProgress = CalculateRelativeProgress(lap, distance, referenceLap, referenceDistance, _session.IsRaceSession);
            int lapDifference = CalculateLapDifference(lap, distance, referenceLap, referenceDistance, _session.IsRaceSession);
            double relativeTime = CalculateRelativeTime(
                frame.EstimatedTrackTime,
                referenceCarIdx,
                carIdx,
                relativeProgress,
                referenceEstimatedLapTime,
                driver.EstimatedLapTimeSeconds,
                !usePitTrackPosition);

            candidates.Add(new Candidate(
                carIdx,
                driver,
                relativeProgress,
                relativeTime,
                lapDifference,
                driver.CarClassId == referenceClassId ? 0 : classColorSlots.GetValueOrDefault(driver.CarClassId, 1),
                carIdx == referenceCarIdx,
                carIdx == playerCarIdx));
        }

        // Rows are clamped to 3..21, and one row is kept for the reference. For example, 7 gives 3
        // ahead and 3 behind, while 8 gives 4 ahead and 3 behind.
        int safeRows = Math.Clamp(visibleRows, 3, 21);
        int aheadRows = safeRows / 2;
        int behindRows = safeRows - aheadRows - 1;

        // Sorting ascending keeps the nearest cars ahead, and the second sort puts the farthest of
        // them at the top of the board.
        List<Candidate> ahead = candidates
            .Where(candidate => !candidate.IsReference && candidate.RelativeProgress > 0)
            .OrderBy(candidate => candidate.RelativeProgress)
            .Take(aheadRows)
            .OrderByDescending(candidate => candidate.RelativeProgress)
            .ToList();

        // Cars with progress exactly 0 that are not the reference appear neither ahead nor behind.
        Candidate? reference = candidates.FirstOrDefault(candidate => candidate.IsReference);
        List<Candidate> behind = candidates
            .Where(candidate => !candidate.IsReference && candidate.RelativeProgress < 0)
            .OrderByDescending(candidate => candidate.RelativeProgress)
            .Take(behindRows)
            .ToList();

        var visible = new List<Candidate>(safeRows);
        visible.AddRange(ahead);
        if (reference != null)
        {
            visible.Add(reference);
        }

        visible.AddRange(behind);

        IReadOnlyDictionary<int, int> iRatingGains = BuildIRatingGains(frame);

        List<RelativeEntry> entries = visible
            .Select(candidate => CreateEntry(candidate, frame, iRatingGains))
            .ToList();
        return new RelativeSnapshot(true, _session.IsRaceSession, entries, frame.TimestampUtc);
    }

    private RelativeEntry CreateEntry(
        Candidate candidate,
        VisionTelemetryFrame frame,
        IReadOnlyDictionary<int, int> iRatingGains)
    {
        // A frame position of zero or less, or one that is missing, is replaced by the session's
        // position for that car.
        int overallPosition = GetValue(frame.OverallPosition, candidate.CarIdx);
        if (overallPosition <= 0)
        {
            overallPosition = candidate.Driver.SessionPosition;
        }

        int classPosition = GetValue(frame.ClassPosition, candidate.CarIdx);
        if (classPosition <= 0)
        {
            classPosition = candidate.Driver.SessionClassPosition;
        }

        return new RelativeEntry(
            candidate.CarIdx,
            overallPosition,
            classPosition,
            candidate.Driver.DisplayName,
            string.IsNullOrWhiteSpace(candidate.Driver.FullName) ? candidate.Driver.DisplayName : candidate.Driver.FullName,
            candidate.Driver.CarNumber,
            candidate.Driver.CarClassName,
            candidate.Driver.CarClassColor,
            candidate.ClassColorSlot,
            candidate.Driver.IRating,
            iRatingGains.TryGetValue(candidate.CarIdx, out int iRatingGain) ? iRatingGain : null,
            candidate.Driver.License,
            candidate.Driver.LicenseColor,
            candidate.Driver.CountryName,
            candidate.Driver.CarModel,
            HasFlag(frame.CarSessionFlags, candidate.CarIdx, 65536),
            HasFlag(frame.CarSessionFlags, candidate.CarIdx, 131072),
            candidate.IsReference ? 0 : candidate.RelativeTime,
            candidate.LapDifference,
            candidate.IsReference,
            candidate.IsPlayer,
            GetValue(frame.OnPitRoad, candidate.CarIdx),
            _pitStatusTracker.IsOutLap(candidate.CarIdx));
    }

    private IReadOnlyDictionary<int, int> BuildIRatingGains(VisionTelemetryFrame frame)
    {
        IEnumerable<VisionIRatingCompetitor> competitors = _session.Drivers.Values
            .Where(driver => !driver.IsPaceCar && !driver.IsSpectator)
            .Select(driver => new VisionIRatingCompetitor(
                driver.CarIdx,
                GetValue(frame.OverallPosition, driver.CarIdx, driver.SessionPosition),
                driver.IRating));

        return VisionIRatingEstimator.Calculate(competitors, _session.IsRaceSession);
    }

    /// <summary>
    /// The fallbacks run in order. First comes a camera car other than the player with a valid
    /// distance, then the player on track, then the player in the pits with a valid pit distance.
    /// Last is the valid car with the lowest positive session position, with unranked cars last and
    /// car index breaking ties. The result is -1 when nothing qualifies.
    /// </summary>
    private int FindReferenceCarIdx(VisionTelemetryFrame frame, float[] lapDistance, int playerCarIdx)
    {
        if (frame.CameraCarIdx != playerCarIdx && HasValidTrackPosition(frame.CameraCarIdx, lapDistance))
        {
            return frame.CameraCarIdx;
        }

        if (HasValidTrackPosition(playerCarIdx, lapDistance))
        {
            return playerCarIdx;
        }

        if (playerCarIdx >= 0 &&
            _session.Drivers.ContainsKey(playerCarIdx) &&
            IsValidPitTrackDistance(_session.PlayerPitTrackDistancePercent))
        {
            return playerCarIdx;
        }

        // The real-track camera can remain active while we briefly drive through
        // the pits. Its stale lap distance must not become the relative origin
        // once iRacing keeps LapDistPct frozen at the pit entry point.
        if (HasValidTrackPosition(frame.CameraCarIdx, lapDistance))
        {
            return frame.CameraCarIdx;
        }

        return _session.Drivers.Values
            .Where(driver => !driver.IsPaceCar && !driver.IsSpectator && HasValidTrackPosition(driver.CarIdx, lapDistance))
            .OrderBy(driver => driver.SessionPosition > 0 ? driver.SessionPosition : int.MaxValue)
            .ThenBy(driver => driver.CarIdx)
            .Select(driver => driver.CarIdx)
            .DefaultIfEmpty(-1)
            .First();
    }

    private static bool IsValidPitTrackDistance(double pitTrackDistancePercent)
    {
        return double.IsFinite(pitTrackDistancePercent) &&
               pitTrackDistancePercent is >= 0 and <= 1;
    }

    /// <summary>
    /// Negative or non-finite distances mark cars without a usable track position, and an
    /// out-of-range index counts as invalid.
    /// </summary>
    private static bool HasValidTrackPosition(int carIdx, float[] lapDistance)
    {
        return carIdx >= 0 && carIdx < lapDistance.Length &&
               float.IsFinite(lapDistance[carIdx]) &&
               lapDistance[carIdx] >= 0;
    }

    private static double CalculateRelativeProgress(
        int carLap,
        double carDistance,
        int playerLap,
        double playerDistance,
        bool isRaceSession)
    {
        // The delta is wrapped into ±0.5 lap, so a car is always placed on the shorter side. For
        // example, a car at 0.95 with the reference at 0.05 gives 0.9, which becomes -0.1, so it
        // is 0.1 lap behind.
        double deltaDistance = carDistance - playerDistance;

        if (deltaDistance > 0.5)
        {
            deltaDistance -= 1;
        }
        else if (deltaDistance < -0.5)
        {
            deltaDistance += 1;
        }

        return deltaDistance;
    }

    private static int CalculateLapDifference(
        int carLap,
        double carDistance,
        int referenceLap,
        double referenceDistance,
        bool isRaceSession)
    {
        if (!isRaceSession)
        {
            return 0;
        }

        // Outside races this method returns 0 above. In a race, the lap count is corrected when
        // the line sits between the two cars. For example, a car on lap 5 at 0.02 against a
        // reference on lap 4 at 0.98 gives 1 with a delta of -0.96, so it becomes 0.
        int lapDifference = carLap - referenceLap;
        double deltaDistance = carDistance - referenceDistance;

        if (lapDifference > 0 && deltaDistance < -0.5)
        {
            lapDifference--;
        }
        else if (lapDifference < 0 && deltaDistance > 0.5)
        {
            lapDifference++;
        }

        return lapDifference;
    }

    private static double CalculateRelativeTime(
        float[] estimatedTrackTimes,
        int playerCarIdx,
        int carIdx,
        double relativeProgress,
        double referenceEstimatedLapTime,
        double carEstimatedLapTime,
        bool allowEstimatedTrackTimes)
    {
        // The lap time comes from the reference car first, then the compared car, then 90 seconds.
        // Values of 1 second or less count as unknown.
        double lapTimeSeconds = referenceEstimatedLapTime > 1
            ? referenceEstimatedLapTime
            : carEstimatedLapTime > 1 ? carEstimatedLapTime : 90;

        double fallbackRelativeTime = Math.Abs(relativeProgress * lapTimeSeconds);

        if (allowEstimatedTrackTimes &&
            estimatedTrackTimes != null &&
            playerCarIdx >= 0 &&
            playerCarIdx < estimatedTrackTimes.Length &&
            carIdx >= 0 &&
            carIdx < estimatedTrackTimes.Length)
        {
            double referenceTrackTime = estimatedTrackTimes[playerCarIdx];
            double compareTrackTime = estimatedTrackTimes[carIdx];

            // Both times must be finite and non-negative, and they may not both be zero, before
            // they replace the distance-based estimate.
            if (double.IsFinite(referenceTrackTime) &&
                double.IsFinite(compareTrackTime) &&
                referenceTrackTime >= 0 &&
                compareTrackTime >= 0 &&
                (referenceTrackTime > 0 || compareTrackTime > 0))
            {
                double timeDifference = compareTrackTime - referenceTrackTime;

                // Normaliseer naar ± LapTime/2
                while (timeDifference > lapTimeSeconds / 2)
                {
                    // For example, with a 90s lap, a reference at 5s and a car at 85s, the
                    // difference of 80 becomes -10.
                    timeDifference -= lapTimeSeconds;
                }

                while (timeDifference < -lapTimeSeconds / 2)
                {
                    timeDifference += lapTimeSeconds;
                }

                double absoluteDifference = Math.Abs(timeDifference);

                // Track-time gaps far from the distance estimate are discarded. With progress -0.1
                // and a 90s lap, the estimate is 9s, so the limit is 23.5s. A gap of 10s stands
                // and is returned as +10 because the car is behind.
                double maxReasonableTimeGap = fallbackRelativeTime * 2.5 + 1.0;

                if (absoluteDifference > maxReasonableTimeGap)
                {
                    absoluteDifference = fallbackRelativeTime;
                }

                // SDK positief = ahead => relative negative
                return relativeProgress > 0 ? -absoluteDifference :
                       relativeProgress < 0 ? absoluteDifference : 0;
            }
        }

        // Without usable track times, the gap is scaled from distance with the same sign rule:
        // ahead is negative and behind is positive. For example, progress -0.1 gives +9s on a 90s
        // lap.
        return -relativeProgress * lapTimeSeconds;
    }

    private static double NormalizeLapDistance(float value)
    {
        // -1 is the sentinel for an unusable distance, and callers skip or reject negative
        // results.
        if (!float.IsFinite(value) || value < 0)
        {
            return -1;
        }

        // The modulo folds a reading of exactly 1.0 back to 0 so it lines up with the start of the
        // lap.
        return value % 1;
    }

    /// <summary>
    /// A null array or an out-of-range index yields the fallback, which defaults to the type's
    /// default value, so a missing frame array reads as 0 or false.
    /// </summary>
    private static T GetValue<T>(T[]? values, int index, T fallback = default!)
    {
        return values == null || index < 0 || index >= values.Length
            ? fallback
            : values[index];
    }

    private static bool HasFlag(int[]? values, int index, int flag)
    {
        return (GetValue(values, index) & flag) != 0;
    }

    /// <summary>
    /// One per eligible car. ClassColorSlot is 0 for the reference class and 1 or 2 for others,
    /// from the ranking built in Calculate.
    /// </summary>
    private sealed record Candidate(
        int CarIdx,
        VisionDriverInfo Driver,
        double RelativeProgress,
        double RelativeTime,
        int LapDifference,
        int ClassColorSlot,
        bool IsReference,
        bool IsPlayer);
}
