using System;

namespace IxmeFen.Bridge.Parsing;

/// <summary>
/// Year-aware packet layout: per-format struct strides and field offsets for the
/// *fields we read* (names, numbers, temps, ERS, positions, gaps). Formats before 2026
/// send 22 cars, 2026 sends 24. Offsets are byte offsets into each car's struct; the
/// packet header in front of the car array is 24 bytes (2020–2022) or 29 bytes (2023+).
/// </summary>
public sealed class YearLayout
{
    /// <summary>Oldest format we support.</summary>
    public const int MinFormat = 2020;
    /// <summary>Highest format we support.</summary>
    public const int MaxFormat = 2026;
    /// <summary>
    /// Upper bound on CarCount; only the 2026 format reaches it, older formats send 22 cars.
    /// </summary>
    public const int MaxCars = 24;
    /// <summary>Smallest header size of any supported format.</summary>
    public const int HeaderSizeMin = 24;

    public readonly int Format;
    /// <summary>Full packet header size in bytes — 24 for 2020–2022, 29 from 2023.</summary>
    public readonly int HeaderSize;
    /// <summary>
    /// Number of car structs in each per-car array; 22 before 2026, 24 from 2026 on.
    /// </summary>
    public readonly int CarCount;

    // ---- PacketMotionData: only the yaw is read. ----
    public readonly int MotionStride;
    public readonly int MotionYawOffset;   // yaw (float radians)

    // ---- PacketLapData: 2020 reports lap times as float seconds, 2021+ as
    // milliseconds. ----
    public readonly int LapStride;
    /// <summary>
    /// True only for 2020, where lap and sector times are float seconds instead of millisecond
    /// counts.
    /// </summary>
    public readonly bool LapTimesAreFloatSeconds;
    public readonly int OffS1Ms;          // uint16 sector 1 ms part
    public readonly int OffS2Ms;          // uint16 sector 2 ms part
    public readonly int OffDeltaFrontMs;  // uint16 ms part of gap to car-in-front, <0 = none (2023+)
    public readonly int OffDeltaLeaderMs; // uint16 ms part of gap to leader, <0 = none (2023+)
    /// <summary>
    /// When set, a gap is the uint16 millisecond part plus a minute byte, so 1 min 2.345 s reads as
    /// 2345 ms plus 1 minute; without it the uint16 alone holds the gap.
    /// </summary>
    public readonly bool DeltaHasMinutePart; // 2024+: the uint16 ms part counts only ms modulo 1 min
    public readonly int OffCarPosition, OffLapNum, OffPitStatus, OffSectorIdx, OffLapInvalid,
        OffPenaltiesSec, OffWarnings, OffGridPos, OffDriverStatus, OffResultStatus,
        OffPitLaneTimerActive; // warnings + per-lap pit timer = 2021+; -1 otherwise

    // ---- PacketParticipantsData: the name shrank 48→32 bytes in F1 25. ----
    public readonly int PartStride;
    public readonly int OffTeamId, OffRaceNumber, NameOffset, NameLength;

    // ---- PacketCarTelemetryData ----
    public readonly int TelStride;
    public readonly int OffBrakesTemp;   // uint16[4] FL FR RL RR (°C)
    public readonly int OffTyreSurfTemp; // uint8[4] surface °C
    /// <summary>
    /// Width of the engine temperature field, so readers after it must not assume a fixed size.
    /// </summary>
    public readonly int EngineTempBytes; // 2 bytes uint16 °C (2020–2025), 1 byte (2026)

    // ---- PacketCarStatusData ----
    public readonly int StatusStride;
    public readonly int OffActualCompound, OffVisualCompound, OffTyreAge, OffFuelRemainingLaps,
        OffErsStoreEnergy;

    // ---- PacketCarDamageData: no F1 2020 packet. 0 = unsupported. ----
    public readonly int DamageStride;

    /// <summary>
    /// Throws NotSupportedException for any format outside 2020–2026, so construct only after the
    /// format is known.
    /// </summary>
    public YearLayout(int format)
    {
        Format = format;
        // These four values differ only between 2026 and earlier, so they are set before the
        // per-year switch.
        CarCount = format >= MaxFormat ? MaxCars : 22;
        MotionStride = format >= MaxFormat ? 54 : 60;
        MotionYawOffset = format >= MaxFormat ? 42 : 48;
        EngineTempBytes = format >= MaxFormat ? 1 : 2;
        switch (format)
        {
            case 2020:
                HeaderSize = 24;
                LapTimesAreFloatSeconds = true;
                LapStride = 53;
                OffS1Ms = 8; OffS2Ms = 10;
                // A negative offset marks a field the format does not send; readers must skip it
                // rather than read byte -1.
                OffDeltaFrontMs = -1; OffDeltaLeaderMs = -1; DeltaHasMinutePart = false;
                OffCarPosition = 44; OffLapNum = 45; OffPitStatus = 46; OffSectorIdx = 47; OffLapInvalid = 48;
                OffPenaltiesSec = 49; OffWarnings = -1; OffGridPos = 50; OffDriverStatus = 51;
                OffResultStatus = 52; OffPitLaneTimerActive = -1;
                PartStride = 54; OffTeamId = 2; OffRaceNumber = 3; NameOffset = 5; NameLength = 48;
                TelStride = 58; OffBrakesTemp = 20; OffTyreSurfTemp = 28;
                StatusStride = 60; OffActualCompound = 29; OffVisualCompound = 30; OffTyreAge = 31;
                OffFuelRemainingLaps = 13; OffErsStoreEnergy = 43;
                DamageStride = 0; // unsupported
                break;
            case 2021:
            case 2022:
                HeaderSize = 24;
                LapTimesAreFloatSeconds = false;
                LapStride = 43;
                OffS1Ms = 8; OffS2Ms = 10; OffDeltaFrontMs = -1; OffDeltaLeaderMs = -1; DeltaHasMinutePart = false;
                OffCarPosition = 24; OffLapNum = 25; OffPitStatus = 26; OffSectorIdx = 28; OffLapInvalid = 29;
                OffPenaltiesSec = 30; OffWarnings = 31; OffGridPos = 34; OffDriverStatus = 35;
                OffResultStatus = 36; OffPitLaneTimerActive = 37;
                PartStride = 56; OffTeamId = 3; OffRaceNumber = 5; NameOffset = 7; NameLength = 48;
                TelStride = 60; OffBrakesTemp = 22; OffTyreSurfTemp = 30;
                StatusStride = 47; OffActualCompound = 25; OffVisualCompound = 26; OffTyreAge = 27;
                OffFuelRemainingLaps = 13; OffErsStoreEnergy = 29;
                // 2021 and 2022 share every offset except the damage stride.
                DamageStride = format == 2021 ? 39 : 42;
                break;
            case 2023:
                HeaderSize = 29;
                LapTimesAreFloatSeconds = false;
                LapStride = 50;
                OffS1Ms = 8; OffS2Ms = 11; OffDeltaFrontMs = 14; OffDeltaLeaderMs = 16; DeltaHasMinutePart = false;
                OffCarPosition = 30; OffLapNum = 31; OffPitStatus = 32; OffSectorIdx = 34; OffLapInvalid = 35;
                OffPenaltiesSec = 36; OffWarnings = 37; OffGridPos = 41; OffDriverStatus = 42;
                OffResultStatus = 43; OffPitLaneTimerActive = 44;
                PartStride = 58; OffTeamId = 3; OffRaceNumber = 5; NameOffset = 7; NameLength = 48;
                TelStride = 60; OffBrakesTemp = 22; OffTyreSurfTemp = 30;
                StatusStride = 55; OffActualCompound = 25; OffVisualCompound = 26; OffTyreAge = 27;
                OffFuelRemainingLaps = 13; OffErsStoreEnergy = 37;
                DamageStride = 42;
                break;
            case 2024:
            case 2025:
                HeaderSize = 29;
                LapTimesAreFloatSeconds = false;
                LapStride = 57;
                OffS1Ms = 8; OffS2Ms = 11; OffDeltaFrontMs = 14; OffDeltaLeaderMs = 17; DeltaHasMinutePart = true;
                OffCarPosition = 32; OffLapNum = 33; OffPitStatus = 34; OffSectorIdx = 36; OffLapInvalid = 37;
                OffPenaltiesSec = 38; OffWarnings = 39; OffGridPos = 43; OffDriverStatus = 44;
                OffResultStatus = 45; OffPitLaneTimerActive = 46;
                // 2024 and 2025 differ only in participant size, name length and damage stride;
                // the shorter 32-byte name is why 2025 is 3 bytes smaller.
                PartStride = format == 2025 ? 57 : 60; OffTeamId = 3; OffRaceNumber = 5; NameOffset = 7;
                NameLength = format == 2025 ? 32 : 48;
                TelStride = 60; OffBrakesTemp = 22; OffTyreSurfTemp = 30;
                StatusStride = 55; OffActualCompound = 25; OffVisualCompound = 26; OffTyreAge = 27;
                OffFuelRemainingLaps = 13; OffErsStoreEnergy = 37;
                DamageStride = format == 2025 ? 46 : 42;
                break;
            case 2026:
                HeaderSize = 29;
                LapTimesAreFloatSeconds = false;
                LapStride = 57;
                OffS1Ms = 8; OffS2Ms = 11; OffDeltaFrontMs = 14; OffDeltaLeaderMs = 17; DeltaHasMinutePart = true;
                OffCarPosition = 32; OffLapNum = 33; OffPitStatus = 34; OffSectorIdx = 36; OffLapInvalid = 37;
                OffPenaltiesSec = 38; OffWarnings = 39; OffGridPos = 43; OffDriverStatus = 44;
                OffResultStatus = 45; OffPitLaneTimerActive = 46;
                // The participant fields move later in 2026 while the stride stays 60, so the
                // team, number and name offsets are not shared with 2024–2025.
                PartStride = 60; OffTeamId = 5; OffRaceNumber = 8; NameOffset = 10; NameLength = 32;
                // One byte shorter than earlier years because the engine temperature shrank to one
                // byte.
                TelStride = 59; OffBrakesTemp = 22; OffTyreSurfTemp = 30;
                StatusStride = 59; OffActualCompound = 25; OffVisualCompound = 26; OffTyreAge = 27;
                OffFuelRemainingLaps = 13; OffErsStoreEnergy = 37;
                DamageStride = 46;
                break;
            default: throw new NotSupportedException($"Unsupported packet format {format}");
        }
    }

    /// <summary>
    /// The gameYear argument is not used; the name depends only on format.
    /// </summary>
    public static string GameName(int format, byte gameYear) => format switch
    {
        2020 => "F1 2020",
        2021 => "F1 2021",
        2022 => "F1 22",
        2023 => "F1 23",
        2024 => "F1 24",
        2025 => "F1 25",
        2026 => "F1 25 — 2026 Season Pack",
        _ => $"Unknown ({format})",
    };

    /// <summary>Catch a wrong header-size guess: given a packet id and its total length,
    /// is the remaining body within the expected size range for that packet?</summary>
    public bool PlausiblePacketLength(int packetId, int length)
    {
        // Body size after the header; a wrong HeaderSize shifts this by 5 bytes, which the
        // lap-data remainder check is meant to catch.
        int rem = length - HeaderSize;
        // Only lap data (2), participants (4), telemetry (6) and status (7) get size windows;
        // every other id only has to fit in 21–1599 bytes.
        return packetId switch
        {
            2 => rem > 400 && rem < 1500 && rem % LapStride > -CarCount && rem % LapStride < CarCount * 2,
            4 => rem > 200 && rem < 1500,
            6 => rem > 500 && rem < 1500,
            7 => rem > 300 && rem < 1500,
            _ => length > 20 && length < 1600,
        };
    }
}
