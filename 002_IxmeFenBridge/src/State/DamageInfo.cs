/*
 * Holds a car's damage and wear readings as settable integers, plus four-slot per-wheel arrays.
 */
namespace IxmeFen.Bridge.State;

public sealed class DamageInfo
{
    public int FrontLeftWing { get; set; }
    public int FrontRightWing { get; set; }
    public int RearWing { get; set; }
    public int Floor { get; set; }
    public int Diffuser { get; set; }
    public int Sidepod { get; set; }
    public int DrsFault { get; set; }
    public int ErsFault { get; set; }
    public int Gearbox { get; set; }
    public int Engine { get; set; }
    public int EngineIceWear { get; set; }
    public int EngineMgukWear { get; set; }
    public int EngineBlown { get; set; }
    public int EngineSeized { get; set; }
    /// <summary>
    /// Each per-wheel array starts as four zeroed slots, so a new instance can be indexed 0 to 3
    /// without a null check; a setter may still replace it with any length.
    /// </summary>
    public double[] TyreWear { get; set; } = new double[4];
    public int[] TyreDamage { get; set; } = new int[4];
    public int[] BrakeDamage { get; set; } = new int[4];
}
