/*
 * Records one lap's timing, sector splits, tyre and pit details as a mutable record.
 */
namespace IxmeFen.Bridge.State;

public sealed class DriverLap
{
    public int Lap { get; set; }
    /// <summary>
    /// Lap and sector times are stored as whole milliseconds.
    /// </summary>
    public long TimeMs { get; set; }
    public long S1Ms { get; set; }
    public long S2Ms { get; set; }
    public long S3Ms { get; set; }
    public bool Valid { get; set; }
    public int CompoundVisual { get; set; }
    public int TyreAgeLaps { get; set; }
    public bool PitLap { get; set; }
    public int PitLaneTimeMs { get; set; }
    public int PitStopTimeMs { get; set; }
    public bool PitTimeEstimated { get; set; }
    public bool PitPenaltyAtStop { get; set; }
    /// <summary>
    /// Nullable, so a missing value stays distinct from a measured zero.
    /// </summary>
    public double? FuelBurnKg { get; set; }
    public double? TyreWearIncreasePct { get; set; }
    public double? ErsDeployedMj { get; set; }
    public double? ErsHarvestedMj { get; set; }
}
