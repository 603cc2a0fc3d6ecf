/*
 * Defines the JSON message shapes the bridge sends: a full timing snapshot, with session data plus
 * one row per driver, and a lighter motion frame with per-car positions and inputs. Both carry a
 * fixed "t" value, "state" or "motion", so a receiver can tell the two messages apart on one
 * stream. Nullable members marked WhenWritingNull are left out of the JSON when null, while other
 * nullable members are written as explicit nulls. In Program, the watch loop stores a snapshot
 * only when Drivers is non-empty, and the publisher reads both shapes through locked callbacks.
 */
using System.Text.Json.Serialization;

namespace IxmeFen.Bridge.State;

/// <summary>Full timing snapshot.</summary>
public sealed class PublishState
{
    /// <summary>
    /// Getter-only, so the serializer writes it but never reads it back; JsonPropertyName fixes the
    /// key as "t" whatever naming policy the serializer applies.
    /// </summary>
    [JsonPropertyName("t")]
    public string T => "state";

    public long Seq { get; set; }

    public long Ts { get; set; }

    /// <summary>
    /// Because Session and Drivers are required, every object initializer must set both, and the
    /// compiler rejects a PublishState created without them.
    /// </summary>
    public required SessionInfo Session { get; set; }

    public required List<DriverRow> Drivers { get; set; }

    /// <summary>
    /// When Events is null the key is absent from the output instead of holding null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<RcEvent>? Events { get; set; }
}

/// <summary>High-frequency car position stream — event type "motion".</summary>
public sealed class MotionFrame
{
    [JsonPropertyName("t")]
    public string T => "motion";

    public long Ts { get; set; }

    /// <summary>
    /// Starts as an empty list, so a frame with no cars serializes as an empty array, not null.
    /// </summary>
    public List<MotionPosition> Positions { get; set; } = new();
}

public sealed class MotionPosition
{
    public int Idx { get; set; }
    public int Lap { get; set; }
    public long LapTimeMs { get; set; }
    public double Progress { get; set; }
    /// <summary>
    /// X and Z are nullable without an ignore condition, so a position that is not set is sent as
    /// an explicit null while the key stays present.
    /// </summary>
    public double? X { get; set; }
    public double? Z { get; set; }
    public int Speed { get; set; }
    public bool Pit { get; set; }
    public double Throttle { get; set; }
    public double Brake { get; set; }
    public double Steer { get; set; }
    public int Gear { get; set; }
    public int Rpm { get; set; }
    public int Drs { get; set; }
    public double GLat { get; set; }
    public double GLong { get; set; }
    public double GVert { get; set; }
}

/// <summary>
/// Session-wide values copied into each snapshot. String fields default to "Unknown" or "Green" and
/// lists to empty, so those keys are not null unless a caller sets them to null.
/// </summary>
public sealed class SessionInfo
{
    public int Format { get; set; }
    public int GameYear { get; set; }
    /// <summary>Stable session/event identifier.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SessionUid { get; set; }
    public string SessionType { get; set; } = "Unknown";
    public int PlayerCarIndex { get; set; }
    public int TrackId { get; set; }
    public int TrackLengthM { get; set; }
    public int SessionTypeId { get; set; }
    public int Lap { get; set; }
    public int TotalLaps { get; set; }
    public int TimeLeft { get; set; }
    public int Duration { get; set; }
    public string Weather { get; set; } = "Unknown";
    public int WeatherId { get; set; }
    public int AirTemp { get; set; }
    public int TrackTemp { get; set; }
    public int RainPercent { get; set; }
    public bool RainPercentAvailable { get; set; }
    public int PitSpeedLimit { get; set; }
    public int SafetyCarStatus { get; set; }
    public string CurrentFlag { get; set; } = "Green";
    /// <summary>
    /// Empty by default; each entry pairs a Start value with a flag name that defaults to "None".
    /// </summary>
    public List<MarshalZone> MarshalZones { get; set; } = new();

    // ---- Broadcast / overlay fields ----
    public int FormulaId { get; set; }
    /// <summary>True while the game is paused — a broadcast overlay can hide instead of going stale.</summary>
    public bool GamePaused { get; set; }
    /// <summary>True for online sessions.</summary>
    public bool NetworkGame { get; set; }

    /// <summary>
    /// ActiveAeroZones and DrsZones both reuse TrackZone, a Start/End pair, and both start empty.
    /// </summary>
    public List<TrackZone> ActiveAeroZones { get; set; } = new();
    public List<TrackZone> DrsZones { get; set; } = new();
    public int ActiveAeroTrackStatus { get; set; }
    /// <summary>Player's start reaction time.</summary>
    public int StartReactionTimeMs { get; set; }
    public int StartLights { get; set; }
    public bool LightsOut { get; set; }
    /// <summary>Sector boundaries as lap-distance fractions (0–1).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double[]? SectorStartsPct { get; set; }
    /// <summary>Per-lap running order across the whole field.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<int[]>? LapPositionHistory { get; set; }
    /// <summary>Time trial fields: session best, personal best and rival laps with assist flags.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TimeTrialInfo? TimeTrial { get; set; }

    public List<WeatherForecast> WeatherForecast { get; set; } = new();
}

public sealed class MarshalZone
{
    public double Start { get; set; }
    public string Flag { get; set; } = "None";
}

public sealed class TrackZone
{
    public double Start { get; set; }
    public double End { get; set; }
}

public sealed class WeatherForecast
{
    public int TimeOffsetMin { get; set; }
    public int WeatherId { get; set; }
    public int TrackTemp { get; set; }
    public int AirTemp { get; set; }
    public int RainPercent { get; set; }
}

/// <summary>
/// Groups three TimeTrialData records, each created up front, so by default all three objects
/// appear in the JSON even before any lap is set.
/// </summary>
public sealed class TimeTrialInfo
{
    public TimeTrialData SessionBest { get; set; } = new();
    public TimeTrialData PersonalBest { get; set; } = new();
    public TimeTrialData Rival { get; set; } = new();
}

/// <summary>
/// Times are long milliseconds, matching the Ms suffix used in DriverRow. The boolean flags default
/// to false, so an unset record reads as an invalid lap with every assist off.
/// </summary>
public sealed class TimeTrialData
{
    public int CarIdx { get; set; }
    public int TeamId { get; set; }
    public long LapTimeMs { get; set; }
    public long S1Ms { get; set; }
    public long S2Ms { get; set; }
    public long S3Ms { get; set; }
    public bool Valid { get; set; }
    public bool TractionControl { get; set; }
    public bool GearboxAssist { get; set; }
    public bool AntiLockBrakes { get; set; }
    public bool EqualPerformance { get; set; }
    public bool CustomSetup { get; set; }
}

/// <summary>
/// One driver's row in a snapshot, covering standings and lap timing, inputs, energy, penalties and
/// per-corner temperatures. Collections default to empty and the three temperature arrays to four
/// zeros, so a row built with defaults serializes without nulls apart from its nullable members.
/// </summary>
public sealed class DriverRow
{
    public int Idx { get; set; }
    public string Name { get; set; } = "";
    public int Pos { get; set; }
    public int GridPos { get; set; }
    public int PositionsGained { get; set; }
    public int RaceNumber { get; set; }
    public int TeamId { get; set; }
    public int CompoundVisual { get; set; }
    public int TyreAgeLaps { get; set; }
    public int Lap { get; set; }
    public double LapDistanceM { get; set; }
    public double LapDistancePct { get; set; }
    /// <summary>
    /// World position and heading are nullable and are written as explicit nulls when not set.
    /// </summary>
    public double? WorldPositionX { get; set; }
    public double? WorldPositionZ { get; set; }
    public double? HeadingRad { get; set; }
    public double GForceLateral { get; set; }
    public double GForceLongitudinal { get; set; }
    public double GForceVertical { get; set; }
    /// <summary>
    /// TraceSamples is dropped from the JSON when null, so a row can be sent with or without a
    /// trace.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<TrackSample>? TraceSamples { get; set; }
    /// <summary>
    /// Gap and Interval have no ignore condition, so a null is sent as JSON null, which a receiver
    /// can tell apart from 0.
    /// </summary>
    public double? Gap { get; set; }
    public double? Interval { get; set; }
    public long LastMs { get; set; }
    public long BestMs { get; set; }
    public long S1Ms { get; set; }
    public long S2Ms { get; set; }
    public long S3Ms { get; set; }
    public List<string> LiveryColours { get; set; } = new();
    public long BestS1Ms { get; set; }
    public long BestS2Ms { get; set; }
    public long BestS3Ms { get; set; }
    public bool CurrentLapInvalid { get; set; }
    public int PitStatus { get; set; }
    public int PitStops { get; set; }
    public int DriverStatus { get; set; }
    public int ResultStatus { get; set; }
    public int ResultReason { get; set; }
    public int ChampionshipPoints { get; set; }
    public double FinalRaceTimeSeconds { get; set; }
    public int NumPenalties { get; set; }
    public int Speed { get; set; }
    public double Throttle { get; set; }
    public double Steer { get; set; }
    public double Brake { get; set; }
    public int Gear { get; set; }
    public int Rpm { get; set; }
    public int Drs { get; set; }
    public int RevLightsPercent { get; set; }
    /// <summary>Authoritative F1 shift-light lit-step bitmask.</summary>
    public int RevLightsBitValue { get; set; }
    public int VehicleFlag { get; set; }
    public int DrsAllowed { get; set; }
    public int DrsActivationDistanceM { get; set; }
    public double EnginePowerIceKw { get; set; }
    public double EnginePowerMgukKw { get; set; }
    public bool NetworkPaused { get; set; }
    public int ActiveAeroMode { get; set; }
    public bool ActiveAeroAvailable { get; set; }
    public int ActiveAeroActivationDistanceM { get; set; }
    public bool OvertakeAvailable { get; set; }
    public bool OvertakeActive { get; set; }
    public int OvertakeActivationDistanceM { get; set; }
    public bool Uses2026Regulations { get; set; }
    public bool DrivingWrongWay { get; set; }
    /// <summary>0..1 fraction of current ERS battery.</summary>
    public double ErsStorePct { get; set; }
    public double ErsStoreMj { get; set; }
    public double ErsHarvestedThisLapMj { get; set; }
    public double ErsDeployedThisLapMj { get; set; }
    public double FuelInTankKg { get; set; }
    public double FuelRemainingLaps { get; set; }
    public int EngineTempC { get; set; }
    public int PenaltiesSec { get; set; }
    public int Warnings { get; set; }
    public int Overtakes { get; set; }
    public bool OvertakesEstimated { get; set; }
    public string LastInfraction { get; set; } = "";
    public string LastInfractionSeverity { get; set; } = "";
    /// <summary>
    /// Collisions comes with a separate availability flag, so a zero count can be told apart from
    /// absent data when that flag is false.
    /// </summary>
    public int Collisions { get; set; }
    public bool CollisionDataAvailable { get; set; }
    public double FastestSpeedKph { get; set; }

    /// <summary>
    /// The array has four elements by default, but a setter can replace it with an array of any
    /// length, so readers should not assume four.
    /// </summary>
    public int[] TyreTempsC { get; set; } = new int[4];
    public int[] TyreInnerTempsC { get; set; } = new int[4];
    public int[] BrakeTempsC { get; set; } = new int[4];
    public List<TyreStint> Stints { get; set; } = new();

    // ---- Broadcast / overlay fields ----
    /// <summary>Every set allocated to the car this weekend. <see cref="CompoundVisual"/> is the *fitted* set only.</summary>
    public List<TyreSetInfo> TyreSets { get; set; } = new();
    /// <summary>Completed laps of this car.</summary>
    public List<DriverLap> LapHistory { get; set; } = new();
    /// <summary>
    /// Created eagerly, so Damage is non-null in a default row.
    /// </summary>
    public DamageInfo Damage { get; set; } = new();
}
