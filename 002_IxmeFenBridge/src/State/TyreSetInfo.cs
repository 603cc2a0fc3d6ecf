namespace IxmeFen.Bridge.State;

/// <summary>
/// One tyre set allocated to a car for the weekend, as published in its driver row.
/// </summary>
public sealed class TyreSetInfo
{
    public int ActualCompound { get; set; }
    public int VisualCompound { get; set; }
    public int Wear { get; set; }
    public bool Available { get; set; }
    public int RecommendedSession { get; set; }
    public int LifeSpan { get; set; }
    public int UsableLife { get; set; }
    /// <summary>Lap time difference to the fitted set, in ms; negative when faster.</summary>
    public int LapDeltaMs { get; set; }
    public bool Fitted { get; set; }
}
