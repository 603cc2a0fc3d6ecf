/*
 * One track sample: X/Z position, speed, progress and pit flag.
 */
namespace IxmeFen.Bridge.State;

public sealed class TrackSample
{
    public double X { get; set; }
    public double Z { get; set; }
    public int Speed { get; set; }
    public double Progress { get; set; }
    public bool Pit { get; set; }
}
