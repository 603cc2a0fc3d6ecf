/*
 * Records a tyre stint's compound with its start and end laps.
 */
namespace IxmeFen.Bridge.State;

public sealed class TyreStint
{
    public int CompoundVisual { get; set; }
    public int StartLap { get; set; }
    public int EndLap { get; set; }
}
