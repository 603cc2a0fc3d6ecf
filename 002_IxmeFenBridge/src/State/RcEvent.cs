namespace IxmeFen.Bridge.State;

/// <summary>
/// One race-control event decoded from an event packet, as published in the snapshot's event list.
/// </summary>
public sealed class RcEvent
{
    /// <summary>Local receive time in Unix milliseconds.</summary>
    public long Ts { get; set; }
    /// <summary>The packet's four-letter event code, such as "PENA" or "OVTK".</summary>
    public string Code { get; set; } = "";
    public string Text { get; set; } = "";
    public int? DriverIdx { get; set; }
    public int? OtherDriverIdx { get; set; }
    public bool IsWarning { get; set; }
    public bool IsCollisionWarning { get; set; }
    /// <summary>1 for a warning, 2 for a lap invalidation, 3 for any other penalty.</summary>
    public int InfractionPriority { get; set; }
    /// <summary>Speed-trap speed in km/h, or the number of start lights lit.</summary>
    public double NumericValue { get; set; }
    /// <summary>0 low, 1 medium, 2 high, or -1 when the format reports no severity.</summary>
    public int CollisionSeverity { get; set; }
}
