/*
 * Decodes binary racing-telemetry packets for formats 2020 to 2026 into the bridge's state
 * objects. TryReadHeader checks the format and reads the common header. Every other reader takes
 * the YearLayout for that format, which gives header size, per-car strides and field offsets, and
 * reads fixed positions relative to it. The readers keep no shared state, and those that use a
 * ByteReader create their own at an absolute position, so the order of calls does not matter.
 * Format checks switch field positions, widths and units, and most per-car readers stop at the
 * first record that would run past the buffer.
 */
using IxmeFen.Bridge.State;

namespace IxmeFen.Bridge.Parsing;

public static class PacketParser
{
    /// <summary>
    /// Minimum buffer length TryReadHeader accepts. The pre-2023 header is exactly this long, while
    /// the 2023+ header reads five more bytes: the year byte and a second frame counter.
    /// </summary>
    private const int HeaderSizeBytes = 24;
    const int TrackZoneStructSize = 8;
    const int ActiveAeroLegacyOffset = 726;
    const int DrsZoneStructSize = 8;
    const int StartReactionTimeOffset = 888;
    /// <summary>
    /// Marshal-zone offsets inside the session body: a count byte, then up to 21 five-byte zones
    /// (float start fraction plus signed flag byte) from 19. The zones span 19 to 123, just before
    /// the safety-car byte at 124.
    /// </summary>
    const int offNumMarshalZones = 18;
    const int offMarshalStart = 19;
    const int MarshalZoneStride = 5;
    const int offSafetyCar = 124;
    const int offNetworkGame = 125;
    const int offForecastStart = 126;
    /// <summary>
    /// These offsets are relative to the end of the header and tile one contiguous 2026 block:
    /// status at 724, normal count 725 with eight 8-byte zones from 726, incident count 790 with
    /// zones from 791, DRS count 855 with four zones from 856, then the start-reaction float at
    /// 888, which ends at LegacyFixedSessionDataSize.
    /// </summary>
    const int ActiveAeroTrackStatusOffset = 724;
    const int ActiveAeroZoneCountLegacyOffset = 725;
    const int IncidentZoneCountOffset = 790;
    const int IncidentActiveAeroZonesOffset = 791;
    const int MaxActiveAeroZones = 8;
    const int NumDrsZonesOffset = 855;
    const int DrsZonesStart = 856;
    const int MaxDrsZones = 4;
    const int LegacyFixedSessionDataSize = 892;
    /// <summary>
    /// Fixed length of the arrays ReadParticipants returns, independent of the layout's CarCount.
    /// </summary>
    const int MaxCars = 24;
    const int MaxLiveryColours = 4;
    /// <summary>
    /// Offsets of the livery colour-count byte in a participant record; the RGB triples start one
    /// byte after each.
    /// </summary>
    const int F1_2025LiveryColourCountOffset = 44;
    const int F1_2026LiveryColourCountOffset = 47;

    /// <summary>
    /// Reads the format as a little-endian u16 first and rejects anything outside 2020 to 2026
    /// before decoding. Formats below 2023 have no year byte, so the year comes from the format
    /// (2022 gives 22), and they also lack the overall frame counter.
    /// </summary>
    public static bool TryReadHeader(ReadOnlySpan<byte> data, out PacketHeader header)
    {
        header = default;
        if (data.Length < HeaderSizeBytes) return false;
        int packetFormat = data[0] | (data[1] << 8);
        if (packetFormat < 2020 || packetFormat > 2026) return false;
        var r = new ByteReader(data);
        r.Skip(2); // packetFormat
        byte yearByte = packetFormat >= 2023 ? r.U8() : (byte)(packetFormat % 100);
        byte majorV = r.U8(), minorV = r.U8();
        byte packetVersion = r.U8();
        byte packetId = r.U8();
        ulong sessionUid = r.U64();
        float sessionTime = r.F32();
        r.U32(); // frameIdentifier
        if (packetFormat >= 2023) r.U32(); // overallFrameIdentifier
        // The player's car index follows the frame counters, so where it sits depends on the
        // format-specific skips above.
        byte playerCarIndex = r.U8();
        r.U8(); // secondaryPlayerCarIndex
        header = new PacketHeader(packetFormat, yearByte, majorV, minorV, packetVersion, packetId, sessionUid, sessionTime, playerCarIndex);
        return true;
    }

    /// <summary>
    /// The leading fields are read at offsets after ly.HeaderSize with no length check, so the
    /// buffer must hold the full fixed session block. Only the forecast and the 2026 section test
    /// the buffer length.
    /// </summary>
    public static SessionInfo ReadSession(YearLayout ly, ReadOnlySpan<byte> data, PacketHeader hdr)
    {
        int h = ly.HeaderSize;
        var tail = new SessionInfo
        {
            Format = ly.Format,
            GameYear = hdr.GameYear,
            WeatherId = data[h + 0],
            TrackTemp = (sbyte)data[h + 1],
            AirTemp = (sbyte)data[h + 2],
            TotalLaps = data[h + 3],
            TrackLengthM = data[h + 4] | (data[h + 5] << 8),
            SessionTypeId = data[h + 6],
            TrackId = (sbyte)data[h + 7],
            FormulaId = data[h + 8],
            TimeLeft = data[h + 9] | (data[h + 10] << 8),
            Duration = data[h + 11] | (data[h + 12] << 8),
            PitSpeedLimit = data[h + 13],
            GamePaused = data[h + 14] > 0,
            SafetyCarStatus = data[h + offSafetyCar],
            NetworkGame = data[h + offNetworkGame] > 0
        };
        // The count is capped at 21, so a larger value never reads past the zone array into the
        // safety-car byte at 124.
        int num = Math.Min(data[h + offNumMarshalZones], (byte)21);
        // Starts at green. Zones that are all 0 or unknown rank below green in FlagPriority, so
        // they still report Green.
        int worstFlag = 1; // Green
        for (int i = 0; i < num; i++)
        {
            int o = h + offMarshalStart + i * MarshalZoneStride;
            var zr = new ByteReader(data) { Pos = o };
            float start = zr.F32();
            // The flag is read before the start-fraction check. A zone with an out-of-range start
            // still affects CurrentFlag but is left out of MarshalZones.
            int flag = (sbyte)data[h + offMarshalStart + i * MarshalZoneStride + 4];
            // Flags 1, 3 and 2 rank 2, 4 and 3, so worstFlag ends as 3 and CurrentFlag becomes
            // Yellow.
            if (FlagPriority(flag) > FlagPriority(worstFlag)) worstFlag = flag;
            if (!float.IsFinite(start) || start < 0 || start > 1) continue;
            tail.MarshalZones.Add(new MarshalZone { Start = Math.Round(start, 5), Flag = FlagName(flag) });
        }
        tail.CurrentFlag = FlagName(worstFlag);
        // Forecast samples: stride 5 in 2020, 8 in later formats; only the current session type is kept.
        int fOff = h + offForecastStart;
        // The forecast is read only when its count byte lies inside the buffer, and each sample is
        // bounds-checked before use.
        if (fOff < data.Length)
        {
            // Count cap by format: 20 for 2020, 56 for 2021 to 2023, 64 from 2024.
            int numForecast = Math.Min(data[fOff], (byte)(ly.Format == 2020 ? 20 : ly.Format >= 2024 ? 64 : 56));
            int stride = ly.Format == 2020 ? 5 : 8;
            int sOff = fOff + 1;
            // Stops after six kept samples. For a 2021 packet, sample i = 2 starts at fOff + 1 +
            // 16.
            for (int i = 0; i < numForecast && tail.WeatherForecast.Count < 6; i++)
            {
                int p = sOff + i * stride;
                if (p + stride > data.Length) break;
                // Samples for other session types are skipped but still count toward numForecast.
                if (data[p + 0] != tail.SessionTypeId) continue;
                // AirTemp sits at byte 4 of the five-byte 2020 sample and at byte 5 of the
                // eight-byte sample. Rain exists only in the longer sample, at byte 7.
                tail.WeatherForecast.Add(new WeatherForecast
                {
                    TimeOffsetMin = data[p + 1],
                    WeatherId = data[p + 2],
                    TrackTemp = (sbyte)data[p + 3],
                    AirTemp = (sbyte)data[p + (ly.Format == 2020 ? 4 : 5)],
                    RainPercent = ly.Format == 2020 ? 0 : data[p + 7]
                });
            }
        }
        tail.RainPercentAvailable = ly.Format >= 2021;
        if (tail.RainPercentAvailable)
        {
            // Takes the kept sample with the smallest time offset. OrderBy is stable, so ties keep
            // packet order, and with no kept samples the value is 0.
            tail.RainPercent = tail.WeatherForecast
                .OrderBy(sample => sample.TimeOffsetMin)
                .FirstOrDefault()?.RainPercent ?? 0;
        }
        // The length check covers the whole 2026 block up to the end of the start-reaction float,
        // so none of the reads below run off the buffer.
        if (ly.Format >= 2026 && data.Length >= h + LegacyFixedSessionDataSize)
        {
            tail.ActiveAeroTrackStatus = data[h + ActiveAeroTrackStatusOffset];
            int normalZoneCount = Math.Min(data[h + ActiveAeroZoneCountLegacyOffset], (byte)MaxActiveAeroZones);
            int incidentZoneCount = Math.Min(data[h + IncidentZoneCountOffset], (byte)MaxActiveAeroZones);
            // Any nonzero track status switches both the offset and the count to the incident zone
            // list; status 0 uses the normal list.
            int aeroOffset = tail.ActiveAeroTrackStatus == 0
                ? h + ActiveAeroLegacyOffset
                : h + IncidentActiveAeroZonesOffset;
            int activeAeroZoneCount = tail.ActiveAeroTrackStatus == 0
                ? normalZoneCount
                : incidentZoneCount;
            for (int i = 0; i < activeAeroZoneCount; i++)
                AddTrackZone(tail.ActiveAeroZones, data, aeroOffset + i * TrackZoneStructSize);
            // DRS zones use the same eight-byte start/end struct and validation as the aero zones,
            // capped at four.
            int drsZoneCount = Math.Min(data[h + NumDrsZonesOffset], (byte)MaxDrsZones);
            for (int i = 0; i < drsZoneCount; i++)
                AddTrackZone(tail.DrsZones, data, h + DrsZonesStart + i * DrsZoneStructSize);
            float startReactionSeconds = ReadFloat(data, h + StartReactionTimeOffset);
            // Only values strictly between 0 and 10 seconds are kept, so 0, negatives and NaN
            // leave StartReactionTimeMs unset; 0.312 becomes 312 ms.
            if (float.IsFinite(startReactionSeconds) && startReactionSeconds > 0 && startReactionSeconds < 10)
                tail.StartReactionTimeMs = (int)Math.Round(startReactionSeconds * 1000);
        }
        return tail;
    }

    /// <summary>
    /// Drops a zone when its start or end is non-finite or outside 0 to 1, or when its end is not
    /// after its start, so zero-length and wrapping zones never appear. Kept values are rounded to
    /// five decimals.
    /// </summary>
    static void AddTrackZone(List<TrackZone> zones, ReadOnlySpan<byte> data, int offset)
    {
        float start = ReadFloat(data, offset);
        float end = ReadFloat(data, offset + 4);
        if (!float.IsFinite(start) || !float.IsFinite(end) || start < 0 || start > 1 || end < 0 || end > 1 || end <= start)
            return;
        zones.Add(new TrackZone { Start = Math.Round(start, 5), End = Math.Round(end, 5) });
    }

    /// <summary>
    /// Ranks red above yellow, yellow above blue and blue above green. Code 0 ranks below green and
    /// every other value, negatives included, ranks lowest, so neither replaces the initial green
    /// in ReadSession.
    /// </summary>
    static int FlagPriority(int flag) => flag switch
    {
        4 => 5, // red
        3 => 4, // yellow
        2 => 3, // blue
        1 => 2, // green
        0 => 1,
        _ => 0
    };
    /// <summary>
    /// Maps the same codes to display names; 0 and any unknown code become None.
    /// </summary>
    static string FlagName(int flag) => flag switch
    {
        4 => "Red",
        3 => "Yellow",
        2 => "Blue",
        1 => "Green",
        _ => "None"
    };

    /// <summary>
    /// Returns one slot per layout car. A record that would run past the buffer ends the loop, and
    /// its slot and later ones stay at the default value.
    /// </summary>
    public static MotionRow[] ReadMotion(YearLayout ly, ReadOnlySpan<byte> data)
    {
        var rows = new MotionRow[ly.CarCount];
        for (int i = 0; i < rows.Length; i++)
        {
            int o = ly.HeaderSize + i * ly.MotionStride;
            if (o + ly.MotionStride > data.Length) break;
            var r = new ByteReader(data) { Pos = o };
            float x = r.F32();
            // The vertical position is read only to move the reader on to the velocity floats.
            r.F32(); // y
            float z = r.F32();
            float vx = r.F32();
            float vy = r.F32();
            float vz = r.F32();
            // Speed is the velocity magnitude times 3.6, treating velocity as metres per second,
            // so (50, 0, 0) yields 180 km/h. From 2026 the G-forces are int16 thousandths at 36,
            // 38 and 40 (1500 becomes 1.5); earlier formats store floats at 36, 40 and 44.
            rows[i] = new MotionRow
            {
                WorldPositionX = x,
                WorldPositionZ = z,
                HeadingRad = ReadFloat(data, o + ly.MotionYawOffset),
                SpeedKph = (int)Math.Round(Math.Sqrt(vx * vx + vy * vy + vz * vz) * 3.6),
                GForceLateral = ly.Format >= 2026 ? ReadInt16(data, o + 36) / 1000d : ReadFloat(data, o + 36),
                GForceLongitudinal = ly.Format >= 2026 ? ReadInt16(data, o + 38) / 1000d : ReadFloat(data, o + 40),
                GForceVertical = ly.Format >= 2026 ? ReadInt16(data, o + 40) / 1000d : ReadFloat(data, o + 44)
            };
        }
        return rows;
    }

    /// <summary>
    /// Builds a fresh reader at an absolute offset, so the call never moves another reader's
    /// position.
    /// </summary>
    static float ReadFloat(ReadOnlySpan<byte> data, int offset)
    {
        var r = new ByteReader(data) { Pos = offset };
        return r.F32();
    }

    static short ReadInt16(ReadOnlySpan<byte> data, int offset)
    {
        var r = new ByteReader(data) { Pos = offset };
        return r.I16();
    }

    /// <summary>
    /// Decides the grid/driver-status order once for the whole packet, then decodes each car at
    /// HeaderSize + i * LapStride. It stops at the first record that would not fit.
    /// </summary>
    public static List<LapRow> ReadLapPacket(YearLayout ly, ReadOnlySpan<byte> data)
    {
        var rows = new List<LapRow>(ly.CarCount);
        bool newPitStats = ly.Format != 2020;
        // A positive value (formats from 2023) means each sector's u16 milliseconds is followed by
        // a minute byte; -1 means sectors are milliseconds only.
        int minuteShift = ly.Format >= 2023 ? (ly.Format >= 2024 ? 2 : 2) : -1;
        bool swappedGridDriver = UsesSwappedGridAndDriverStatus(ly, data);
        for (int i = 0; i < ly.CarCount; i++)
        {
            int o = ly.HeaderSize + i * ly.LapStride;
            if (o + ly.LapStride > data.Length) break;
            var row = new LapRow();
            var r = new ByteReader(data);
            r.Pos = o;
            // Some layouts store lap times as float seconds, converted through SecToMs; the others
            // store u32 milliseconds directly.
            if (ly.LapTimesAreFloatSeconds)
            {
                row.LastLapMs = SecToMs(r.F32());
                row.CurrentLapMs = SecToMs(r.F32());
                r.Pos = o + ly.OffS1Ms; row.S1Ms = r.U16();
                r.Pos = o + ly.OffS2Ms; row.S2Ms = r.U16();
            }
            else
            {
                row.LastLapMs = r.U32();
                row.CurrentLapMs = r.U32();
                r.Pos = o + ly.OffS1Ms; uint s1 = r.U16();
                r.Pos = o + ly.OffS2Ms; uint s2 = r.U16();
                if (minuteShift > 0)
                {
                    // A millisecond part of 12345 with minute byte 1 gives 72345 ms.
                    s1 += (uint)data[o + ly.OffS1Ms + 2] * 60000;
                    s2 += (uint)data[o + ly.OffS2Ms + 2] * 60000;
                }
                row.S1Ms = s1; row.S2Ms = s2;
            }
            // A negative layout offset means the format has no delta fields, and both offsets must
            // be present for either delta to be read.
            if (ly.OffDeltaFrontMs >= 0 && ly.OffDeltaLeaderMs >= 0)
            {
                int fo = o + ly.OffDeltaFrontMs, lo = o + ly.OffDeltaLeaderMs;
                uint deltaFrontMsPart = (uint)(data[fo] | (data[fo + 1] << 8));
                uint deltaLeaderMsPart = (uint)(data[lo] | (data[lo + 1] << 8));
                if (ly.DeltaHasMinutePart)
                {
                    uint deltaFrontMinutes = data[fo + 2];
                    uint deltaLeaderMinutes = data[lo + 2];
                    // A zero delta leaves the row's field untouched; 2 minutes plus 3500 ms gives
                    // 123500.
                    if (deltaFrontMsPart > 0 || deltaFrontMinutes > 0)
                        row.DeltaFrontMs = deltaFrontMinutes * 60_000u + deltaFrontMsPart;
                    if (deltaLeaderMsPart > 0 || deltaLeaderMinutes > 0)
                        row.DeltaLeaderMs = deltaLeaderMinutes * 60_000u + deltaLeaderMsPart;
                }
                else
                {
                    if (deltaFrontMsPart > 0) row.DeltaFrontMs = deltaFrontMsPart;
                    if (deltaLeaderMsPart > 0) row.DeltaLeaderMs = deltaLeaderMsPart;
                }
            }
            // The reader now sits at OffCarPosition, but the two floats just before it are read
            // directly, without moving it: total distance at -8 and the next float at -4.
            r.Pos = o + ly.OffCarPosition;
            row.TotalDistance = BitConverter.Int32BitsToSingle(data[o + ly.OffCarPosition - 8]
                | (data[o + ly.OffCarPosition - 7] << 8)
                | (data[o + ly.OffCarPosition - 6] << 16)
                | (data[o + ly.OffCarPosition - 5] << 24));
            // The safety-car delta is the float between total distance and car position.
            row.SafetyCarDeltaSec = BitConverter.ToSingle(data.Slice(o + ly.OffCarPosition - 4, 4));
            // These bytes are consecutive from OffCarPosition. The pit-stop count exists only
            // outside 2020, so in 2020 the sector index comes from the byte right after pit
            // status.
            row.CarPosition = r.U8();
            row.LapNum = r.U8();
            row.PitStatus = r.U8();
            if (newPitStats) row.PitStops = r.U8();
            row.SectorIdx = r.U8();
            row.LapInvalid = r.U8();
            row.PenaltiesSec = r.U8();
            if (ly.OffWarnings >= 0) row.Warnings = data[o + ly.OffWarnings];
            // When the packet votes for swapped order, each value is read from the other field's
            // offset.
            row.GridPos = data[o + (swappedGridDriver ? ly.OffDriverStatus : ly.OffGridPos)];
            row.DriverStatus = data[o + (swappedGridDriver ? ly.OffGridPos : ly.OffDriverStatus)];
            row.ResultStatus = data[o + ly.OffResultStatus];
            // The pit-lane block is four consecutive fields: an active flag, two u16 times in ms
            // and the penalty flag.
            if (ly.OffPitLaneTimerActive >= 0)
            {
                r.Pos = o + ly.OffPitLaneTimerActive;
                row.PitLaneTimerActive = r.U8();
                row.PitLaneTimeMs = r.U16();
                row.PitStopTimeMs = r.U16();
                row.PitStopShouldServePenalty = r.U8();
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Tests only 2025 packets. Each car votes by range: a grid byte in 1..CarCount and a
    /// driver-status byte in 0..4 support the stored order, and the same ranges on the opposite
    /// bytes support swapping. With 22 cars, grid byte 3 and status byte 12 give one stored-order
    /// vote and two swap votes. Ties keep the stored order.
    /// </summary>
    static bool UsesSwappedGridAndDriverStatus(YearLayout ly, ReadOnlySpan<byte> data)
    {
        if (ly.Format != 2025) return false;
        int verbatimSignals = 0, swappedSignals = 0;
        for (int i = 0; i < ly.CarCount; i++)
        {
            int o = ly.HeaderSize + i * ly.LapStride;
            if (o + ly.LapStride > data.Length) break;
            int verbatimGridPos = data[o + ly.OffGridPos];
            int verbatimDriverStatus = data[o + ly.OffDriverStatus];
            // A car whose result status, grid and driver-status bytes are all zero is treated as
            // an empty slot and casts no votes.
            if (data[o + ly.OffResultStatus] == 0
                && verbatimGridPos == 0 && verbatimDriverStatus == 0)
                continue;
            if (verbatimGridPos >= 1 && verbatimGridPos <= ly.CarCount) verbatimSignals++;
            if (verbatimDriverStatus >= 0 && verbatimDriverStatus <= 4) verbatimSignals++;
            if (verbatimDriverStatus >= 1 && verbatimDriverStatus <= ly.CarCount) swappedSignals++;
            if (verbatimGridPos >= 0 && verbatimGridPos <= 4) swappedSignals++;
        }

        return swappedSignals > verbatimSignals;
    }

    /// <summary>
    /// Non-positive seconds map to 0; other values round to the nearest millisecond, so 83.4567
    /// becomes 83457.
    /// </summary>
    static long SecToMs(float sec) => sec <= 0 ? 0 : (long)MathF.Round(sec * 1000);

    /// <summary>
    /// numCars is returned as sent, without clamping, while the arrays always have MaxCars entries.
    /// Slots with no decoded record stay null, zero or an empty list.
    /// </summary>
    public static (int numCars, string[] names, int[] teams, int[] numbers, List<string>[] colours) ReadParticipants(YearLayout ly, ReadOnlySpan<byte> data)
    {
        // The first byte after the header is the number of active cars; participant records
        // start one byte later.
        int numCars = data[ly.HeaderSize];
        var names = new string[MaxCars];
        var teams = new int[MaxCars];
        var numbers = new int[MaxCars];
        var liveries = Enumerable.Range(0, MaxCars)
            .Select(_ => new List<string>()).ToArray();
        for (int n = 0; n < ly.CarCount; n++)
        {
            int o = ly.HeaderSize + 1 + n * ly.PartStride;
            // The loop stops at the first record whose name field would run past the buffer.
            if (o + ly.NameOffset + ly.NameLength > data.Length) break;
            // The name is decoded from a slice of exactly NameLength bytes.
            names[n] = new ByteReader(data.Slice(o + ly.NameOffset, ly.NameLength)).FixedString(ly.NameLength);
            teams[n] = data[o + ly.OffTeamId];
            numbers[n] = data[o + ly.OffRaceNumber];
            if (ly.Format >= 2025)
            {
                // Livery data exists from 2025: a count byte capped at four, then three-byte RGB
                // triples.
                int liveryCount = ly.Format >= 2026
                    ? F1_2026LiveryColourCountOffset
                    : F1_2025LiveryColourCountOffset;
                int liveryOffset = ly.Format >= 2026 ? 48 : 45;
                int count = Math.Min(data[o + liveryCount], (byte)MaxLiveryColours);
                for (int j = 0; j < count; j++)
                {
                    int co = o + liveryOffset + j * 3;
                    // Each triple becomes an uppercase hex colour; bytes 255, 128 and 0 give
                    // #FF8000.
                    liveries[n].Add($"#{data[co]:X2}{data[co + 1]:X2}{data[co + 2]:X2}");
                }
            }
        }
        return (numCars, names, teams, numbers, liveries);
    }

    public static TelemetryRow[] ReadTelemetry(YearLayout ly, ReadOnlySpan<byte> data)
    {
        var rows = new TelemetryRow[ly.CarCount];
        for (int i = 0; i < rows.Length; i++)
        {
            int o = ly.HeaderSize + i * ly.TelStride;
            if (o + ly.TelStride > data.Length) break;
            // Speed is a u16 at 0, gear a signed byte at 15 and RPM a u16 at 16. The rev-light bit
            // field is absent in 2020, where it is set to 0.
            var row = new TelemetryRow
            {
                Speed = data[o + 0] | (data[o + 1] << 8),
                Gear = (sbyte)data[o + 15],
                Rpm = data[o + 16] | (data[o + 17] << 8),
                Drs = data[o + 18],
                RevLightsPercent = data[o + 19],
                RevLightsBitValue = ly.Format == 2020 ? 0 : (data[o + 20] | (data[o + 21] << 8)),
            };
            // Throttle and steer are consecutive floats from offset 2, and brake is the float at
            // 10.
            var r = new ByteReader(data);
            r.Pos = o + 2;
            row.Throttle = r.F32();
            row.Steer = r.F32();
            r.Pos = o + 10;
            row.Brake = r.F32();
            for (int w = 0; w < 4; w++)
            {
                // Four u16 brake temperatures come first, then four surface and four inner tyre
                // bytes. The engine temperature follows those eight tyre bytes.
                int bt = o + ly.OffBrakesTemp + w * 2;
                row.BrakeTemps[w] = data[bt] | (data[bt + 1] << 8);
                row.TyreSurfTemps[w] = data[o + ly.OffTyreSurfTemp + w];
                row.TyreInnerTemps[w] = data[o + ly.OffTyreSurfTemp + 4 + w];
            }
            int et = o + ly.OffTyreSurfTemp + 8;
            // The engine temperature is one byte or a little-endian u16, depending on the layout.
            row.EngineTemp = ly.EngineTempBytes == 1 ? data[et] : (data[et] | (data[et + 1] << 8));
            rows[i] = row;
        }
        return rows;
    }

    /// <summary>
    /// Mixes layout offsets with fixed ones. The DRS, vehicle-flag, power and network-paused fields
    /// are read only from 2023.
    /// </summary>
    public static StatusRow[] ReadStatus(YearLayout ly, ReadOnlySpan<byte> data)
    {
        var rows = new StatusRow[ly.CarCount];
        for (int i = 0; i < rows.Length; i++)
        {
            int o = ly.HeaderSize + i * ly.StatusStride;
            if (o + ly.StatusStride > data.Length) break;
            var r = new ByteReader(data);
            // Skip on a fresh reader lands on the absolute compound offset, and the next three
            // reads are consecutive bytes.
            r.Skip(o + ly.OffActualCompound);
            var row = new StatusRow { ActualCompound = r.U8(), VisualCompound = r.U8(), TyreAge = r.U8() };
            r.Pos = o + 5; row.FuelInTankKg = r.F32();
            r.Pos = o + ly.OffFuelRemainingLaps; row.FuelRemainingLaps = r.F32();
            if (ly.Format >= 2023)
            {
                row.DrsAllowed = data[o + 22];
                // The activation distance is a little-endian u16 at 23 to 24. ICE and MGU-K power
                // are consecutive floats from 29.
                row.DrsActivationDistance = data[o + 23] | (data[o + 24] << 8);
                row.VehicleFlag = (sbyte)data[o + 28];
                r.Pos = o + 29;
                row.EnginePowerIceW = r.F32();
                row.EnginePowerMgukW = r.F32();
            }
            r.Pos = o + ly.OffErsStoreEnergy; row.ErsStoreEnergy = r.F32();
            // The harvest counters start five bytes after the stored energy.
            r.Pos = o + ly.OffErsStoreEnergy + 5;
            row.ErsHarvestedThisLapMguk = r.F32();
            row.ErsHarvestedThisLapMguh = r.F32();
            // 2026 adds a float between the MGU-H harvest and the deployed amount; it is read only
            // to skip it.
            if (ly.Format >= 2026) r.F32();
            row.ErsDeployedThisLap = r.F32();
            // The network-paused flag is the final byte of each record.
            if (ly.Format >= 2023) row.NetworkPaused = data[o + ly.StatusStride - 1];
            rows[i] = row;
        }
        return rows;
    }

    /// <summary>
    /// Base damage bytes at 24 to 30 are read for every format. The 2025+ branch then overwrites
    /// them from offsets shifted by four.
    /// </summary>
    public static DamageRow[] ReadDamage(YearLayout ly, ReadOnlySpan<byte> data)
    {
        var rows = new DamageRow[ly.CarCount];
        if (ly.DamageStride <= 0) return rows; // 2020 has no damage packet
        for (int i = 0; i < rows.Length; i++)
        {
            int o = ly.HeaderSize + i * ly.DamageStride;
            if (o + ly.DamageStride > data.Length) break;
            var row = new DamageRow();
            // Tyre wear is four little-endian floats at the start of the record; tyre and brake
            // damage are byte quartets at 16 and 20.
            for (int w = 0; w < 4; w++) row.TyreWear[w] = BitConverter.ToSingle(data.Slice(o + w * 4, 4));
            for (int w = 0; w < 4; w++) row.TyreDamage[w] = data[o + 16 + w];
            for (int w = 0; w < 4; w++) row.BrakeDamage[w] = data[o + 20 + w];
            row.FrontLeftWing = data[o + 24];
            row.FrontRightWing = data[o + 25];
            row.RearWing = data[o + 26];
            row.Floor = data[o + 27];
            row.Diffuser = data[o + 28];
            row.Sidepod = data[o + 29];
            row.DrsFault = data[o + 30];
            if (ly.Format >= 2025)
            {
                row.FrontLeftWing = data[o + 28]; row.FrontRightWing = data[o + 29];
                row.RearWing = data[o + 30]; row.Floor = data[o + 31];
                row.Diffuser = data[o + 32]; row.Sidepod = data[o + 33];
                row.DrsFault = data[o + 34]; row.ErsFault = data[o + 35];
                row.Gearbox = data[o + 36]; row.Engine = data[o + 37];
                row.EngineIceWear = data[o + 41]; row.EngineMgukWear = data[o + 42];
                row.EngineBlown = data[o + 44]; row.EngineSeized = data[o + 45];
            }
            else
            {
                // 2022 to 2024 insert an ERS-fault byte at 31 and shift later fields by one. In
                // 2022 the gearbox is at 32, the engine at 33, ICE wear at 37 and MGU-K wear at
                // 38.
                int ersShift = ly.Format >= 2022 ? 1 : 0;
                if (ersShift > 0) row.ErsFault = data[o + 31];
                row.Gearbox = data[o + 31 + ersShift];
                row.Engine = data[o + 32 + ersShift];
                row.EngineIceWear = data[o + 36 + ersShift];
                row.EngineMgukWear = data[o + 37 + ersShift];
                if (ly.Format >= 2022) { row.EngineBlown = data[o + 40]; row.EngineSeized = data[o + 41]; }
            }
            rows[i] = row;
        }
        return rows;
    }

    /// <summary>
    /// For 2020 only, builds DamageRow values from each status record, stepping by StatusStride
    /// rather than a damage stride; any other format gets an array of default rows.
    /// </summary>
    public static DamageRow[] ReadLegacyDamage(YearLayout ly, ReadOnlySpan<byte> data)
    {
        var rows = new DamageRow[ly.CarCount];
        if (ly.Format != 2020) return rows;
        for (int i = 0; i < rows.Length; i++)
        {
            int o = ly.HeaderSize + i * ly.StatusStride;
            if (o + ly.StatusStride > data.Length) break;
            var row = new DamageRow();
            // wear/damage as percentage bytes in the 2020 status layout
            for (int d = 0; d < 4; d++) row.TyreWear[d] = data[o + 25 + d];
            // Bytes 29 to 31, between the wear and damage quartets, are not read.
            for (int d = 0; d < 4; d++) row.TyreDamage[d] = data[o + 32 + d];
            row.FrontLeftWing = data[o + 36];
            row.FrontRightWing = data[o + 37];
            row.RearWing = data[o + 38];
            row.DrsFault = data[o + 39];
            row.Engine = data[o + 40];
            row.Gearbox = data[o + 41];
            rows[i] = row;
        }
        return rows;
    }

    /// <summary>
    /// Returns car index -1 with an empty list when the format or the buffer does not qualify.
    /// </summary>
    public static (int carIdx, List<TyreSetRow> sets) ReadTyreSets(YearLayout ly, ReadOnlySpan<byte> data)
    {
        var list = new List<TyreSetRow>(20);
        // Tyre sets exist from 2023 and need the full fixed block: one car-index byte plus 20
        // ten-byte sets, 201 bytes after the header.
        if (ly.Format < 2023 || data.Length < ly.HeaderSize + 202)
            return (-1, list);
        int carIdx = data[ly.HeaderSize];
        int o = ly.HeaderSize + 1;
        for (int i = 0; i < 20; i++)
        {
            // Each set is ten bytes, so set i starts at HeaderSize + 1 + 10i.
            int s = o + i * 10;
            // Bytes 0x18 and 0xFC decode to -1000 ms; an unsigned read would give 64536.
            short lapDelta = (short)(data[s + 7] | (data[s + 8] << 8)); // int16 !
            list.Add(new TyreSetRow
            {
                ActualCompound = data[s], VisualCompound = data[s + 1],
                Wear = data[s + 2], Available = data[s + 3],
                RecommendedSession = data[s + 4],
                LifeSpan = data[s + 5], UsableLife = data[s + 6],
                LapDeltaMs = lapDelta, Fitted = data[s + 9]
            });
        }
        return (carIdx, list);
    }

    /// <summary>
    /// Returns null before 2021 or when the seven-byte preamble is missing. The preamble holds the
    /// car index, lap count, stint count and four best-lap numbers.
    /// </summary>
    public static SessionHistoryPacket ReadSessionHistory(YearLayout ly, ReadOnlySpan<byte> data)
    {
        if (ly.Format < 2021 || data.Length < ly.HeaderSize + 7) return null;
        int o = ly.HeaderSize;
        var pkt = new SessionHistoryPacket
        {
            CarIdx = data[o], BestLapNumber = data[o + 3],
            BestS1LapNumber = data[o + 4], BestS2LapNumber = data[o + 5], BestS3LapNumber = data[o + 6]
        };
        // At most 100 laps are read. From 2023 an entry is 14 bytes: a u32 lap time, three u16
        // sector times each followed by a minute byte, and a flags byte. Earlier entries are 11
        // bytes.
        int numLaps = Math.Min(data[o + 1], (byte)100);
        int entry = ly.Format >= 2023 ? 14 : 11;
        int lapsBase = o + 7;
        for (int i = 0; i < numLaps; i++)
        {
            int p = lapsBase + i * entry;
            if (p + entry > data.Length) break;
            var r = new ByteReader(data) { Pos = p };
            long time = r.U32();
            long s1 = r.U16();
            if (ly.Format >= 2023) s1 += r.U8() * 60000;
            long s2 = r.U16();
            if (ly.Format >= 2023) s2 += r.U8() * 60000;
            long s3 = r.U16();
            if (ly.Format >= 2023) s3 += r.U8() * 60000;
            int flags = r.U8();
            // Laps with a zero time are dropped, but lap numbers still come from the slot index,
            // so they stay aligned with the packet.
            if (time > 0)
                pkt.Laps.Add(new DriverLap { Lap = i + 1, TimeMs = time, S1Ms = s1, S2Ms = s2, S3Ms = s3, Valid = (flags & 0x01) != 0 });
        }
        int numStints = Math.Min(data[o + 2], (byte)8);
        // Stints always start after room for 100 lap entries, whatever numLaps is.
        int stintsBase = lapsBase + 100 * entry;
        for (int i = 0; i < numStints; i++)
        {
            int p = stintsBase + i * 3;
            if (p + 3 > data.Length) break;
            // An end lap of 255 marks a stint still running and is stored as 0; byte p + 1 is not
            // read.
            int endLap = data[p] == 255 ? 0 : data[p];
            // Start laps chain from the previous end: ends 12, 30 and 255 give stints 1 to 12, 13
            // to 30 and 31 onward. A stint after an open one starts at 1.
            int start = i == 0 ? 1 : (pkt.Stints[i - 1].EndLap > 0 ? pkt.Stints[i - 1].EndLap + 1 : 1);
            pkt.Stints.Add(new TyreStint { StartLap = start, EndLap = endLap, CompoundVisual = data[p + 2] });
        }
        foreach (var lap in pkt.Laps)
        {
            // Each kept lap takes the compound of the first stint that covers it; a lap outside
            // every stint keeps its default.
            var stint = pkt.Stints.FirstOrDefault(s => lap.Lap >= s.StartLap && (s.EndLap == 0 || lap.Lap <= s.EndLap));
            if (stint != null) lap.CompoundVisual = stint.CompoundVisual;
        }
        return pkt;
    }

    /// <summary>
    /// Reads three consecutive rows: session best, personal best, rival. Rows are 25 bytes in 2026
    /// because the team id widens to u16. Returns null before 2024 or when all three rows do not
    /// fit.
    /// </summary>
    public static TimeTrialPacket ReadTimeTrial(YearLayout ly, ReadOnlySpan<byte> data)
    {
        int rowSize = ly.Format >= 2026 ? 25 : 24;
        if (ly.Format < 2024 || data.Length < ly.HeaderSize + rowSize * 3) return null;
        int o = ly.HeaderSize;
        return new TimeTrialPacket
        {
            SessionBest = ReadTimeTrialRow(data, o, ly.Format),
            PersonalBest = ReadTimeTrialRow(data, o + rowSize, ly.Format),
            Rival = ReadTimeTrialRow(data, o + rowSize * 2, ly.Format)
        };
    }

    private static TimeTrialDataRow ReadTimeTrialRow(ReadOnlySpan<byte> data, int offset, int format)
    {
        // Fields are read in sequence: car index, team id, four u32 times in ms, then six flag
        // bytes, where any nonzero value is true.
        var r = new ByteReader(data) { Pos = offset };
        return new TimeTrialDataRow
        {
            CarIdx = r.U8(),
            TeamId = format >= 2026 ? r.U16() : r.U8(),
            LapTimeMs = r.U32(), S1Ms = r.U32(), S2Ms = r.U32(), S3Ms = r.U32(),
            TractionControl = r.U8() > 0, GearboxAssist = r.U8() > 0, AntiLockBrakes = r.U8() > 0,
            EqualPerformance = r.U8() > 0, CustomSetup = r.U8() > 0, Valid = r.U8() > 0
        };
    }

    public static List<int[]> ReadLapPositions(YearLayout ly, ReadOnlySpan<byte> data)
    {
        // 2025+ formats only — earlier packets lack this entirely. Returns [lapNumber, pos car 0..N-1].
        var laps = new List<int[]>();
        if (ly.Format < 2025 || data.Length < ly.HeaderSize + 2) return laps;
        int o = ly.HeaderSize;
        // At most 50 rows are read. Each row takes CarCount bytes after the two-byte preamble, so
        // with firstLap 5, row i = 2 is labelled lap 7 and starts at HeaderSize + 2 + 2 *
        // CarCount.
        int numLaps = Math.Min(data[o], (byte)50);
        int firstLap = data[o + 1];
        for (int i = 0; i < numLaps; i++)
        {
            int p = o + 2 + i * ly.CarCount;
            if (p + ly.CarCount > data.Length) break;
            var row = new int[ly.CarCount + 1];
            row[0] = firstLap + i;
            for (int c = 0; c < ly.CarCount; c++) row[c + 1] = data[p + c];
            laps.Add(row);
        }
        return laps;
    }

    public static FinalClassificationRow[] ReadFinalClassification(YearLayout ly, ReadOnlySpan<byte> data)
    {
        if (data.Length < ly.HeaderSize + 1) return Array.Empty<FinalClassificationRow>();
        // Rows follow a count byte capped at CarCount. The stride grows from 37 to 45 in 2022 and
        // to 46 in 2025.
        int n = Math.Min(data[ly.HeaderSize], (byte)ly.CarCount);
        int stride = ly.Format switch
        {
            <= 2021 => 37,
            2022 or 2023 or 2024 => 45,
            _ => 46                     // 2025/2026: resultReason inserted after status
        };
        // Slots left after a break stay at their default value.
        var rows = new FinalClassificationRow[n];
        for (int i = 0; i < n; i++)
        {
            int o = ly.HeaderSize + 1 + i * stride;
            if (o + Math.Min(stride, 24) > data.Length) break;
            var r = new ByteReader(data) { Pos = o };
            var fc = new FinalClassificationRow
            {
                Position = r.U8(), NumLaps = r.U8(), GridPosition = r.U8(),
                Points = r.U8(), PitStops = r.U8(), ResultStatus = r.U8()
            };
            // The extra 2025+ byte sits right after result status and shifts every later field by
            // one.
            if (ly.Format >= 2025) fc.ResultReason = r.U8();
            // 2020 sends the best lap as float seconds; later formats send u32 milliseconds.
            fc.BestLapMs = ly.Format == 2020 ? SecToMs(r.F32()) : r.U32();
            // Total race time is a double in seconds and is stored unchanged.
            fc.TotalRaceTimeSeconds = r.F64();
            fc.PenaltiesSeconds = r.U8();
            fc.NumPenalties = r.U8();
            rows[i] = fc;
        }
        return rows;
    }

    /// <summary>
    /// Dispatches on a four-character ASCII code and returns null for an unknown code or when the
    /// code itself does not fit. Payload reads start right after the code. Ts is the wall-clock
    /// time of parsing, not session time.
    /// </summary>
    public static RcEvent ReadEvent(YearLayout ly, ReadOnlySpan<byte> data, PacketHeader hdr, string[] resolveNames)
    {
        // Falls back to "car N" when the index is outside resolveNames or the name there is empty.
        string NameOf(int idx) => idx >= 0 && idx < resolveNames.Length && !string.IsNullOrEmpty(resolveNames[idx]) ? resolveNames[idx] : $"car {idx}";
        int o = ly.HeaderSize;
        if (o + 4 > data.Length) return null;
        string code = System.Text.Encoding.ASCII.GetString(data.Slice(o, 4));
        var r = new ByteReader(data);
        r.Skip(o + 4);
        long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        switch (code)
        {
            case "SSTA": return new RcEvent { Ts = ts, Code = code, Text = "Session started" };
            case "SEND": return new RcEvent { Ts = ts, Code = code, Text = "Session ended" };
            case "CHQF": return new RcEvent { Ts = ts, Code = code, Text = "Chequered flag" };
            case "LGOT": return new RcEvent { Ts = ts, Code = code, Text = "Lights out — and away we go!" };
            case "DRSE": return new RcEvent { Ts = ts, Code = code, Text = "DRS enabled" };
            case "DRSD":
                {
                    // The reason byte exists only from 2025. Reason supplies its own leading dash,
                    // so an unknown code yields plain "DRS disabled".
                    string reason = ly.Format >= 2025 ? Reason(r.U8()) : "";
                    return new RcEvent { Ts = ts, Code = code, Text = "DRS disabled" + reason };
                }
            case "RDFL": return new RcEvent { Ts = ts, Code = code, Text = "Red flag" };
            case "FTLP":
                {
                    int idx = r.U8(); float sec = r.F32();
                    return new RcEvent { Ts = ts, Code = code, Text = NameOf(idx) + " sets fastest lap (" + Fmt(sec) + ")", DriverIdx = idx };
                }
            case "RTMT":
                {
                    int idx = r.U8();
                    // Before 2025 there is no reason byte, and the default of 1 maps to the
                    // generic "retired" text.
                    int reason = ly.Format >= 2025 ? r.U8() : 1;
                    string why = reason switch
                    {
                        3 => "terminal damage",
                        6 => "black flag",
                        7 => "red flag",
                        8 => "mechanical failure",
                        _ => "retired"
                    };
                    return new RcEvent { Ts = ts, Code = code, Text = NameOf(idx) + " — " + why, DriverIdx = idx };
                }
            case "PENA":
                {
                    // The six payload bytes are penalty type, infraction, car, other car, time and
                    // lap; the lap byte is read but not used.
                    byte penalty = r.U8(); byte infraction = r.U8();
                    int car = r.U8(); int other = r.U8();
                    byte time = r.U8(); byte lap = r.U8();
                    string infractionName = InfringementName(infraction);
                    string penaltyName = PenaltyName(penalty);
                    // Penalty 4, infraction 3 and time 5 give "Collision, 5 Second Penalty". A
                    // time of 0 or 255 falls through to "Collision, Time Penalty".
                    string decision = penalty switch
                    {
                        0 => DisplayTitle(infractionName) + ", Drive Through Penalty",
                        1 => DisplayTitle(infractionName) + ", Stop-Go Penalty",
                        5 => DisplayTitle(infractionName) + " Warning",
                        4 when time > 0 && time < 255 => $"{DisplayTitle(infractionName)}, {time} Second Penalty",
                        _ => DisplayTitle(infractionName) + ", " + DisplayTitle(penaltyName)
                    };
                    // The other car is kept only when it is below CarCount. Priority is 1 for
                    // warnings, 2 for penalty codes 10 to 15 (the lap-invalidation entries in
                    // PenaltyName) and 3 otherwise. A warning counts as a collision warning only
                    // for infraction 3 or 4.
                    return new RcEvent
                    {
                        Ts = ts, Code = code, Text = NameOf(car) + " — " + decision, DriverIdx = car,
                        OtherDriverIdx = other >= 0 && other < ly.CarCount ? other : null,
                        IsWarning = penalty == 5,
                        IsCollisionWarning = penalty == 5
                            && infraction is 3 or 4,
                        InfractionPriority = penalty switch
                        {
                            5 => 1,
                            >= 10 and <= 15 => 2,
                            _ => 3
                        }
                    };
                }
            case "SPTP":
                {
                    int idx = r.U8(); float spd = r.F32();
                    // The speed is shown with no decimals, so 312.6 prints as 313.
                    return new RcEvent { Ts = ts, Code = code, Text = $"{NameOf(idx)} speed trap: {spd:F0} km/h", DriverIdx = idx, NumericValue = spd };
                }
            case "STLG":
                {
                    int nLights = r.U8();
                    return new RcEvent { Ts = ts, Code = code, Text = $"Start lights: {nLights}", NumericValue = nLights };
                }
            case "OVTK":
                {
                    int overtaker = r.U8(); int overtaken = r.U8();
                    return new RcEvent { Ts = ts, Code = code, Text = NameOf(overtaker) + " overtakes " + NameOf(overtaken), DriverIdx = overtaker, OtherDriverIdx = overtaken };
                }
            case "SCAR":
                {
                    byte type = r.U8(); byte status = r.U8();
                    string scType = type switch
                    {
                        1 => "Full SC",
                        2 => "Virtual SC",
                        3 => "Formation lap SC",
                        _ => "SC"
                    };
                    string scStatus = status switch
                    {
                        0 => "deployed",
                        1 => "returning to pits",
                        2 => "returned",
                        3 => "race resuming",
                        _ => ""
                    };
                    // An unknown status gives an empty suffix, and Trim drops the trailing space:
                    // type 2 with status 9 reads "Virtual SC".
                    return new RcEvent { Ts = ts, Code = code, Text = (scType + " " + scStatus).Trim() };
                }
            case "COLL":
                {
                    int c0 = r.U8(); int c1 = r.U8();
                    // The severity byte exists only from 2026. Otherwise -1 is stored and the text
                    // says "reported".
                    int severity = ly.Format >= 2026 ? r.U8() : -1;
                    string sev = severity switch { 0 => "low", 1 => "medium", 2 => "high", _ => "reported" };
                    return new RcEvent { Ts = ts, Code = code, Text = $"Contact ({sev}): {NameOf(c0)} and {NameOf(c1)}", DriverIdx = c0, OtherDriverIdx = c1, CollisionSeverity = severity };
                }
            case "FLBK": return new RcEvent { Ts = ts, Code = code, Text = "Flashback used — timing state rewound" };
            default: return null;
        }
    }

    /// <summary>
    /// Reads a ten-byte per-car record for 2026 only, with two little-endian u16 distances. Earlier
    /// formats get an array of default rows.
    /// </summary>
    public static Telemetry2Row[] ReadTelemetry2(YearLayout ly, ReadOnlySpan<byte> data)
    {
        var rows = new Telemetry2Row[ly.CarCount];
        if (ly.Format < 2026) return rows;
        for (int i = 0; i < rows.Length; i++)
        {
            int o = ly.HeaderSize + i * 10;
            if (o + 10 > data.Length) break;
            rows[i] = new Telemetry2Row
            {
                ActiveAeroMode = data[o + 0],
                ActiveAeroAvailable = data[o + 1],
                ActiveAeroActivationDistance = data[o + 2] | (data[o + 3] << 8),
                OvertakeAvailable = data[o + 4],
                OvertakeActive = data[o + 5],
                OvertakeActivationDistance = data[o + 6] | (data[o + 7] << 8),
                Uses2026Regulations = data[o + 8],
                DrivingWrongWay = data[o + 9]
            };
        }
        return rows;
    }

    /// <summary>
    /// Formats seconds as m:ss.mmm, so 83.456 gives 1:23.456. TimeSpan.Minutes excludes whole
    /// hours, so a value of an hour or more wraps.
    /// </summary>
    static string Fmt(float sec)
    {
        var ts = TimeSpan.FromSeconds(sec);
        return $"{ts.Minutes}:{ts.Seconds:D2}.{ts.Milliseconds:D3}";
    }

    /// <summary>
    /// Turns hyphens into spaces and title-cases each word, so "wrong-way driving" becomes "Wrong
    /// Way Driving". Fully uppercase words such as "SC" stay as they are.
    /// </summary>
    static string DisplayTitle(string value) =>
        System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.Replace('-', ' '));

    /// <summary>
    /// Maps penalty-type bytes to lower-case text for DisplayTitle. Several codes share text, and
    /// any code above 17 becomes "penalty".
    /// </summary>
    static string PenaltyName(byte t) => t switch
    {
        0 => "drive-through",
        1 => "stop-go",
        2 => "grid penalty",
        3 => "penalty reminder",
        4 => "time penalty",
        5 => "warning",
        6 => "disqualified",
        7 => "removed from formation lap",
        8 => "parked too long",
        9 => "tyre regulation violation",
        10 => "lap invalidated",
        11 => "this and next lap invalidated",
        12 => "lap invalidated",
        13 => "this and next lap invalidated",
        14 => "this and previous lap invalidated",
        15 => "this and previous lap invalidated",
        16 => "retired",
        17 => "black flag timer",
        _ => "penalty"
    };

    /// <summary>
    /// Each known reason carries its own leading dash so it can be appended directly; an unknown
    /// code adds nothing.
    /// </summary>
    static string Reason(byte r) => r switch
    {
        1 => " — safety car deployed",
        2 => " — red flag",
        3 => " — min lap not reached",
        0 => " — wet track",
        _ => ""
    };

    /// <summary>
    /// Several codes share one label. Codes not listed, such as 14 to 16, 23, 24, 50, 51 or
    /// anything above 53, fall back to the generic label.
    /// </summary>
    static string InfringementName(byte type) => type switch
    {
        0 => "blocking",
        1 => "wrong-way driving",
        2 => "reversing off the line",
        3 or 4 => "collision",
        5 or 6 => "position not returned",
        7 or 8 or 9 => "corner cutting",
        10 => "crossed pit exit line",
        11 => "blue flags ignored",
        12 => "yellow flags ignored",
        13 => "drive-through ignored",
        17 => "pit-lane speeding",
        18 => "parked too long",
        19 => "tyre regulations",
        20 => "too many penalties",
        21 => "multiple warnings",
        22 => "approaching disqualification",
        25 => "corner cutting",
        26 or 27 or 28 or 29 => "running wide",
        30 => "wall riding",
        31 => "flashback used",
        32 => "reset to track",
        33 => "blocking pit lane",
        34 => "jump start",
        35 or 36 or 37 or 38 => "Safety Car infringement",
        39 or 40 => "formation-lap infringement",
        41 => "mechanical failure",
        42 => "terminal damage",
        43 => "Safety Car gap",
        44 => "black flag timer",
        45 => "unserved stop-go",
        46 => "unserved drive-through",
        47 => "engine component change",
        48 => "gearbox change",
        49 => "parc fermé change",
        52 => "illegal time gain",
        53 => "mandatory pit stop",
        _ => "race-control infringement"
    };
}
