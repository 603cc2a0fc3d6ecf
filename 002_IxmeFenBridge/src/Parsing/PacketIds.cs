/*
 * Names for the packet-type id values 0 through 16, with no gaps, so parsing code can switch on
 * names instead of raw numbers. YearLayout.PlausiblePacketLength uses the literals 2, 4, 6 and 7,
 * which match LapData, Participants, Telemetry and Status.
 */
namespace IxmeFen.Bridge.Parsing;

/// <summary>F1 23/24/25 packet type ids (m_packetId).</summary>
public static class PacketIds
{
    public const int Motion = 0;
    public const int Session = 1;
    public const int LapData = 2;
    public const int Event = 3;
    public const int Participants = 4;
    public const int Setups = 5;
    public const int Telemetry = 6;
    public const int Status = 7;
    public const int FinalClassification = 8;
    public const int Lobby = 9;
    public const int Damage = 10;
    public const int SessionHistory = 11;
    public const int TyreSets = 12;
    public const int MotionEx = 13;
    public const int TimeTrial = 14;
    public const int LapPositions = 15;
    public const int Telemetry2 = 16;
}
