/*
 * Declares the shapes that decoded packet data is held in. An immutable header carries the format,
 * game version, packet id, session and player car index. Mutable row classes with public fields
 * hold lap, telemetry, motion, status, extra telemetry, damage, tyre set, session history, time
 * trial and final classification values. Array fields start at a fixed length of four, and list
 * and nested row fields start non-null, so code can fill them by index or by appending without
 * allocating first.
 */
namespace IxmeFen.Bridge.Parsing;

/// <summary>
/// As a readonly record struct it is copied by value and compares by field contents, so two headers
/// with equal fields are equal.
/// </summary>
public readonly record struct PacketHeader(
    int Format,
    byte GameYear,
    byte Major,
    byte Minor,
    byte PacketVersion,
    int PacketId,
    ulong SessionUid,
    float SessionTime,
    int PlayerCarIndex);

public sealed class LapRow
{
    public long LastLapMs, CurrentLapMs, S1Ms, S2Ms;
    /// <summary>
    /// Nullable, so a delta that was never set stays distinct from a real zero.
    /// </summary>
    public double? DeltaFrontMs, DeltaLeaderMs;
    public float SafetyCarDeltaSec;
    public double TotalDistance;
    public int CarPosition, LapNum, PitStatus, PitStops, SectorIdx, LapInvalid,
               PenaltiesSec, Warnings, GridPos, DriverStatus, ResultStatus,
               PitLaneTimerActive, PitLaneTimeMs, PitStopTimeMs, PitStopShouldServePenalty;
}

public sealed class TelemetryRow
{
    public int Speed, Rpm, Gear, Drs, RevLightsPercent, RevLightsBitValue, EngineTemp;
    public double Throttle, Steer, Brake;
    /// <summary>
    /// Each instance gets its own three four-slot arrays, so writes go by index 0 to 3 and do not
    /// touch other rows.
    /// </summary>
    public int[] BrakeTemps = new int[4], TyreSurfTemps = new int[4], TyreInnerTemps = new int[4];
}

public sealed class MotionRow
{
    public double WorldPositionX, WorldPositionZ, HeadingRad;
    public double GForceLateral, GForceLongitudinal, GForceVertical;
    public int SpeedKph;
}

public sealed class StatusRow
{
    public int ActualCompound, VisualCompound, TyreAge, VehicleFlag,
               DrsAllowed, DrsActivationDistance, NetworkPaused;
    public double FuelInTankKg, FuelRemainingLaps, ErsStoreEnergy;
    public double ErsHarvestedThisLapMguk, ErsHarvestedThisLapMguh, ErsDeployedThisLap;
    public double EnginePowerIceW, EnginePowerMgukW;
}

public sealed class Telemetry2Row
{
    public int ActiveAeroMode, ActiveAeroAvailable, ActiveAeroActivationDistance;
    public int OvertakeAvailable, OvertakeActive, OvertakeActivationDistance;
    public int Uses2026Regulations, DrivingWrongWay;
}

public sealed class DamageRow
{
    /// <summary>
    /// Wear is stored as double while the damage arrays below are int, so these arrays are not
    /// interchangeable.
    /// </summary>
    public double[] TyreWear = new double[4];
    public int[] TyreDamage = new int[4], BrakeDamage = new int[4];
    public int FrontLeftWing, FrontRightWing, RearWing, Floor, Diffuser, Sidepod;
    public int DrsFault, ErsFault, Gearbox, Engine, EngineIceWear, EngineMgukWear,
               EngineBlown, EngineSeized;
}

public sealed class TyreSetRow
{
    public int ActualCompound, VisualCompound, Wear, Available, RecommendedSession,
               LifeSpan, UsableLife, LapDeltaMs, Fitted;
}

public sealed class SessionHistoryPacket
{
    public int CarIdx;
    /// <summary>
    /// Both lists start empty rather than null, so entries can be appended directly.
    /// </summary>
    public List<IxmeFen.Bridge.State.DriverLap> Laps = new();
    public List<IxmeFen.Bridge.State.TyreStint> Stints = new();
    public int BestLapNumber, BestS1LapNumber, BestS2LapNumber, BestS3LapNumber;
}

public sealed class TimeTrialDataRow
{
    public int CarIdx, TeamId;
    public long LapTimeMs, S1Ms, S2Ms, S3Ms;
    public bool Valid, TractionControl, GearboxAssist, AntiLockBrakes,
                EqualPerformance, CustomSetup;
}

public sealed class TimeTrialPacket
{
    /// <summary>
    /// All three rows are created with the packet, so none of them is null before it is filled.
    /// </summary>
    public TimeTrialDataRow SessionBest = new(), PersonalBest = new(), Rival = new();
}

public sealed class FinalClassificationRow
{
    public int Position, NumLaps, GridPosition, Points, PitStops,
               ResultStatus, ResultReason, PenaltiesSeconds, NumPenalties;
    /// <summary>
    /// The best lap is a whole number of milliseconds, while the total race time below is a double
    /// in seconds, so comparing them needs a unit conversion.
    /// </summary>
    public long BestLapMs;
    public double TotalRaceTimeSeconds;
}
