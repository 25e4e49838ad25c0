/*
 * Immutable records holding one captured session snapshot: a frame of session-wide values plus
 * per-car entries.
 */
using System;
using System.Collections.Generic;

namespace DalraTor;

/// <summary>
/// SessionFlags is nullable here, unlike the frame's string form.
/// </summary>
public sealed record IRacingDiagnosticCar(
    int CarIdx,
    string Number,
    string Driver,
    string CarClass,
    int Position,
    int ClassPosition,
    int Lap,
    double LapDistance,
    bool OnPitRoad,
    int TrackLocation,
    double SpeedKph,
    double F2Time,
    int FastRepairsUsed,
    uint? SessionFlags);

/// <summary>
/// Equality compares Cars by list reference, not contents.
/// </summary>
public sealed record IRacingDiagnosticFrame(
    DateTime CapturedAtUtc,
    string SessionKey,
    int SessionNumber,
    double SessionTimeSeconds,
    string SessionState,
    string SessionFlags,
    bool PitsOpen,
    string PaceMode,
    IReadOnlyList<IRacingDiagnosticCar> Cars);
