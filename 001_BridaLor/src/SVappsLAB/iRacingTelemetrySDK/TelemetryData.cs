namespace SVappsLAB.iRacingTelemetrySDK
{
    /// <summary>
    /// Immutable snapshot; a null property means that field was absent from the sample, and
    /// default(TelemetryData) has every field null. Record equality compares the array properties
    /// by reference, so two samples with equal per-car contents in separate arrays are not equal. A
    /// with-expression shares the same arrays, and readonly does not stop their elements being
    /// written.
    /// </summary>
    public readonly record struct TelemetryData
    {
        /// <summary>
        /// Example: 50 m/s × 3.6 = 180 km/h.
        /// </summary>
        public float? Speed { get; init; }                          // m/s / TelemetryTypes.Float
        public float? RPM { get; init; }                            // revs/min / TelemetryTypes.Float
        /// <summary>
        /// Example: a display maps -1 to "R" and 0 to "N", and shows positive values as they are.
        /// </summary>
        public int? Gear { get; init; }                             // -1=R 0=N 1...n / TelemetryTypes.Int
        /// <summary>
        /// Scale to percent by ×100, e.g. 0.35 → 35%.
        /// </summary>
        public float? Throttle { get; init; }                       // 0 = off throttle to 1 = full throttle / TelemetryTypes.Float
        public float? Brake { get; init; }                          // 0 = brake released to 1 = max pedal force / TelemetryTypes.Float
        public float? Clutch { get; init; }                         // 0 = disengaged to 1 = fully engaged / TelemetryTypes.Float
        public SVappsLAB.iRacingTelemetrySDK.EngineWarnings? EngineWarnings { get; init; }
        /// <summary>
        /// Example: 1.5708 rad ≈ 90° of wheel rotation.
        /// </summary>
        public float? SteeringWheelAngle { get; init; }             // rad / TelemetryTypes.Float
        public bool? BrakeABSactive { get; init; }                  // bool / TelemetryTypes.Bool
        public float? LatAccel { get; init; }                       // m/s² / TelemetryTypes.Float
        public float? LongAccel { get; init; }                      // m/s² / TelemetryTypes.Float
        public float? VertAccel { get; init; }                      // m/s² / TelemetryTypes.Float
        public float? LFspeed { get; init; }                        // m/s / TelemetryTypes.Float
        public float? RFspeed { get; init; }                        // m/s / TelemetryTypes.Float
        public float? LRspeed { get; init; }                        // m/s / TelemetryTypes.Float
        public float? RRspeed { get; init; }                        // m/s / TelemetryTypes.Float
        public float? TireLF_RumblePitch { get; init; }             // anything / TelemetryTypes.Float
        public float? TireRF_RumblePitch { get; init; }             // anything / TelemetryTypes.Float
        public float? TireLR_RumblePitch { get; init; }             // anything / TelemetryTypes.Float
        public float? TireRR_RumblePitch { get; init; }             // anything / TelemetryTypes.Float
        public float? YawRate { get; init; }                        // rad/s / TelemetryTypes.Float
        public float? VelocityY { get; init; }                      // m/s / TelemetryTypes.Float
        public float? ShiftGrindRPM { get; init; }                  // RPM / TelemetryTypes.Float
        public float? LFshockVel { get; init; }                     // m/s / TelemetryTypes.Float
        public float? RFshockVel { get; init; }                     // m/s / TelemetryTypes.Float
        public float? LRshockVel { get; init; }                     // m/s / TelemetryTypes.Float
        public float? RRshockVel { get; init; }                     // m/s / TelemetryTypes.Float
        public bool? IsOnTrackCar { get; init; }                    // bool / TelemetryTypes.Bool
        public int? PlayerCarIdx { get; init; }                     // car index / TelemetryTypes.Int
        public int? CamCarIdx { get; init; }                        // car index / TelemetryTypes.Int
        public int? CamGroupNumber { get; init; }                   // group number / TelemetryTypes.Int
        public int? CamCameraNumber { get; init; }                  // camera number / TelemetryTypes.Int
        public bool? IsOnTrack { get; init; }                       // bool / TelemetryTypes.Bool
        /// <summary>
        /// Kept double; a float near 10,000 s can only step by about 1 ms, which is too coarse for
        /// lap timing over a long session.
        /// </summary>
        public double? SessionTime { get; init; }                   // s / TelemetryTypes.Double
        public int? SessionNum { get; init; }                       // session number / TelemetryTypes.Int
        public bool? IsReplayPlaying { get; init; }                 // bool / TelemetryTypes.Bool
        public double? ReplaySessionTime { get; init; }             // s / TelemetryTypes.Double
        public int? ReplaySessionNum { get; init; }                 // session number / TelemetryTypes.Int
        public int? ReplayPlaySpeed { get; init; }                  // speed / TelemetryTypes.Int
        public bool? ReplayPlaySlowMotion { get; init; }            // bool / TelemetryTypes.Bool
        /// <summary>
        /// The CarIdx arrays are indexed by car index, so PlayerCarIdx or CamCarIdx select an entry
        /// in them. Check that the array is non-null and that the index is within its Length before
        /// reading. Their elements are not nullable, so a missing per-car field can only show up as
        /// a null array.
        /// </summary>
        public SVappsLAB.iRacingTelemetrySDK.TrackLocation[]? CarIdxTrackSurface { get; init; } // irsdk_Trkloc / remote car index
        public float[]? CarIdxLapDistPct { get; init; }             // % / remote car index
        public int[]? CarIdxLap { get; init; }                      // lap count / remote car index
        public int[]? CarIdxPosition { get; init; }                 // position / remote car index
        public int[]? CarIdxClassPosition { get; init; }            // class position / remote car index
        public bool[]? CarIdxOnPitRoad { get; init; }               // bool / remote car index
        /// <summary>
        /// Holds flags per car; SessionFlags further down is a single value, not indexed by car.
        /// </summary>
        public SVappsLAB.iRacingTelemetrySDK.SessionFlags[]? CarIdxSessionFlags { get; init; }
        public float[]? CarIdxEstTime { get; init; }                // s / remote car index
        public float[]? CarIdxBestLapTime { get; init; }            // s / remote car index
        public int[]? CarIdxBestLapNum { get; init; }               // lap count / remote car index
        public int[]? CarIdxTireCompound { get; init; }             // tyre compund / remote car index
        public float[]? CarIdxLastLapTime { get; init; }            // s / remote car index
        public float? LapBestLapTime { get; init; }                 // s / TelemetryTypes.Float
        public float? LapCurrentLapTime { get; init; }              // s / TelemetryTypes.Float
        public float? LapDeltaToSessionBestLap { get; init; }       // s deltatime improvement to Session Best Lap / TelemetryTypes.Float
        public bool? LapDeltaToSessionBestLap_OK { get; init; }     // bool/ TelemetryTypes.Bool
        public float? FuelLevel { get; init; }                      // l / TelemetryTypes.Float
        public float? FuelLevelPct { get; init; }                   // % / TelemetryTypes.Float
        public SVappsLAB.iRacingTelemetrySDK.PitServiceFlags? PitSvFlags { get; init; }
        public float? PitSvFuel { get; init; }                      // l new fuel level / TelemetryTypes.Float
        /// <summary>
        /// A flag carried as a float, so test it against zero rather than reading it as a bool.
        /// </summary>
        public float? dpFuelAutoFillEnabled { get; init; }          // bool / TelemetryTypes.Float
        public float? dpFuelAutoFillActive { get; init; }           // bool / TelemetryTypes.Float
        public float? dcBrakeBias { get; init; }                    // % / TelemetryTypes.Float
        public float? dcTractionControl { get; init; }              // % / TelemetryTypes.Float
        public float? dcABS { get; init; }                          // Active ABS setting / TelemetryTypes.Float
        public SVappsLAB.iRacingTelemetrySDK.CarLeftRight? CarLeftRight { get; init; }
        /// <summary>
        /// Not indexed by car, unlike CarIdxSessionFlags.
        /// </summary>
        public SVappsLAB.iRacingTelemetrySDK.SessionFlags? SessionFlags { get; init; }
        public float? LFtempCL { get; init; }                       // F tempC L / TelemetryTypes.Float
        public float? LFtempCM { get; init; }                       // F tempC M / TelemetryTypes.Float
        public float? LFtempCR { get; init; }                       // F tempC R / TelemetryTypes.Float
        public float? RFtempCL { get; init; }                       // F tempC L / TelemetryTypes.Float
        public float? RFtempCM { get; init; }                       // F tempC M / TelemetryTypes.Float
        public float? RFtempCR { get; init; }                       // F tempC R / TelemetryTypes.Float
        public float? LRtempCL { get; init; }                       // R tempC L / TelemetryTypes.Float
        public float? LRtempCM { get; init; }                       // R tempC M / TelemetryTypes.Float
        public float? LRtempCR { get; init; }                       // R tempC R / TelemetryTypes.Float
        public float? RRtempCL { get; init; }                       // R tempC L / TelemetryTypes.Float
        public float? RRtempCM { get; init; }                       // R tempC M / TelemetryTypes.Float
        public float? RRtempCR { get; init; }                       // R tempC R / TelemetryTypes.Float
        public int? Lap { get; init; }                              // laps completed i.e 0 at start / TelemetryTypes.Integer
        /// <summary>
        /// Can differ from Lap; the -1 case must be handled before using it as a count.
        /// </summary>
        public int? LapCompleted { get; init; }                     // laps completed by car driver. -1 = S/F is current lap / TelemetryTypes.Integer
        /// <summary>
        /// Example: 0.5 means the car is halfway round the lap.
        /// </summary>
        public float? LapDistPct { get; init; }                     // how far round track this car is 0..1 / TelemetryTypes.Float
        public int? SessionLapsRemain { get; init; }                // laps / TelemetryTypes.Integer
        public double? SessionTimeRemain { get; init; }             // s / TelemetryTypes.Double
        public bool? OnPitRoad { get; init; }                       // bool exiting or entering pits - off racing surface / TelemetryTypes.Bool
        public SVappsLAB.iRacingTelemetrySDK.TrackLocation? PlayerTrackSurface { get; init; }
        public int? PlayerCarMyIncidentCount { get; init; }         // counter / TelemetryTypes.Integer
        public int? PlayerCarTeamIncidentCount { get; init; }       // counter / TelemetryTypes.Integer
        public float? AirTemp { get; init; }                        // C / TelemetryTypes.Float
        public float? TrackTemp { get; init; }                      // C / TelemetryTypes.Float
        public float? RelativeHumidity { get; init; }               // % / TelemetryTypes.Float
        public float? Precipitation { get; init; }                  // % / TelemetryTypes.Float
        public float? WindVel { get; init; }                        // m/s / TelemetryTypes.Float
        /// <summary>
        /// Example: π/2 rad ≈ 1.5708 ≈ 90°.
        /// </summary>
        public float? WindDir { get; init; }                        // rad / TelemetryTypes.Float
        public int? Skies { get; init; }                            // state of the sky / TelemetryTypes.Integer
        public SVappsLAB.iRacingTelemetrySDK.TrackWetness? TrackWetness { get; init; }
        public bool? WeatherDeclaredWet { get; init; }              // bool / TelemetryTypes.Bool
        public double? Lat { get; init; }                           // deg / TelemetryTypes.Double
        public double? Lon { get; init; }                           // deg / TelemetryTypes.Double
        public float? YawNorth { get; init; }                       // rad / TelemetryTypes.Float
        public float[]? CarIdxF2Time { get; init; }                 // s / remote car index
        public int[]? CarIdxFastRepairsUsed { get; init; }          // count / remote car index
        public SVappsLAB.iRacingTelemetrySDK.SessionState? SessionState { get; init; }
        public bool? PitsOpen { get; init; }                        // bool / TelemetryTypes.Bool
        public SVappsLAB.iRacingTelemetrySDK.PaceMode? PaceMode { get; init; }
    }


}
