/*
 * Calls the PacketParser read methods directly on datagrams built with Packet and checks the
 * decoded fields, one format rule per test. The Event helper writes a four-letter code plus detail
 * bytes from body offset 4, and parses them against the names Alpha and Bravo.
 */
using IxmeFen.Bridge.Parsing;
using Xunit;

namespace IxmeFen.Bridge.Tests;

/// <summary>
/// The decoding rules the intake rests on, per packet and format, with offsets from the games'
/// published layouts.
/// </summary>
public sealed class PacketParserTests
{
    private static readonly string[] Names = ["Alpha", "Bravo"];

    [Fact]
    public void Header_is_24_bytes_before_2023_and_29_from_2023_and_other_formats_are_rejected()
    {
        // Offset -2 from the body is the player car index byte near the end of the header. The 3
        // here and the 5 below come back as PlayerCarIndex.
        var old = new Packet(2021, PacketIds.LapData, 0, sessionUid: 99, sessionTime: 12.5f).U8(-2, 3).Bytes;
        var current = new Packet(2024, PacketIds.Event, 0, gameYear: 24).U8(-2, 5).Bytes;

        Assert.True(PacketParser.TryReadHeader(old, out var h21));
        // The 2021 header has no game-year byte, yet GameYear comes out as 21, the format's last
        // two digits.
        Assert.Equal((2021, (byte)21, 2, 99UL, 12.5f, 3), (h21.Format, h21.GameYear, h21.PacketId, h21.SessionUid, h21.SessionTime, h21.PlayerCarIndex));
        Assert.True(PacketParser.TryReadHeader(current, out var h24));
        Assert.Equal((2024, (byte)24, 3, 5), (h24.Format, h24.GameYear, h24.PacketId, h24.PlayerCarIndex));
        // Formats 2019 and 2027 are outside the accepted range, and 23 bytes is one short of the
        // smallest header, so all three fail.
        Assert.False(PacketParser.TryReadHeader(new Packet(2019, 0, 10).Bytes, out _));
        Assert.False(PacketParser.TryReadHeader(new Packet(2027, 0, 10).Bytes, out _));
        Assert.False(PacketParser.TryReadHeader(old.AsSpan(0, 23), out _));
        // A full car status packet fits its window: 22 cars of 60 bytes (2020), 24 of 59 (2026).
        Assert.True(new YearLayout(2020).PlausiblePacketLength(PacketIds.Status, 24 + 22 * 60));
        Assert.True(new YearLayout(2026).PlausiblePacketLength(PacketIds.Status, 29 + 24 * 59));
    }

    [Fact]
    public void Lap_data_of_2020_holds_lap_times_as_float_seconds()
    {
        var data = new Packet(2020, PacketIds.LapData, 22 * 53)
            .F32(0, 83.4567f).F32(4, 12.5f).U16(8, 28000).F32(36, 1234.5f).U8(44, 3).U8(45, 2).U8(47, 1).U8(50, 5).Bytes;

        // Float seconds become rounded milliseconds: 83.4567 s gives 83457 ms and 12.5 s gives
        // 12500 ms. S1 is already a 16-bit millisecond count.
        var row = PacketParser.ReadLapPacket(new YearLayout(2020), data)[0];

        Assert.Equal((83457L, 12500L, 28000L, 3, 2, 1, 5), (row.LastLapMs, row.CurrentLapMs, row.S1Ms, row.CarPosition, row.LapNum, row.SectorIdx, row.GridPos));
        Assert.Equal(1234.5, row.TotalDistance);
        Assert.Null(row.DeltaLeaderMs);
    }

    [Fact]
    public void Lap_data_of_2023_has_minute_parts_in_sectors_but_plain_deltas()
    {
        var data = new Packet(2023, PacketIds.LapData, 22 * 50)
            .U16(8, 5000).U8(10, 1).U16(14, 1234).U16(16, 61000).U8(18, 9).Bytes;

        // S1 is the 16-bit millisecond part plus the minute byte: 5000 + 1 × 60000 = 65000. The
        // deltas are plain values, so the 9 at offset 18 adds nothing to DeltaLeaderMs.
        var row = PacketParser.ReadLapPacket(new YearLayout(2023), data)[0];

        Assert.Equal((65000L, 1234.0, 61000.0), (row.S1Ms, row.DeltaFrontMs, row.DeltaLeaderMs));
    }

    [Fact]
    public void Lap_data_from_2024_has_minute_parts_in_sectors_and_deltas()
    {
        var data = new Packet(2024, PacketIds.LapData, 22 * 57)
            .U16(11, 100).U8(13, 2).U16(14, 2345).U8(16, 1).U16(17, 0).U8(19, 2).Bytes;

        // Here every time carries a minute byte: S2 = 100 + 2 × 60000 = 120100, front delta = 2345
        // + 60000 = 62345, leader delta = 0 + 2 × 60000 = 120000.
        var row = PacketParser.ReadLapPacket(new YearLayout(2024), data)[0];

        Assert.Equal((120100L, 62345.0, 120000.0), (row.S2Ms, row.DeltaFrontMs, row.DeltaLeaderMs));
    }

    [Fact]
    public void Lap_data_of_2025_swaps_grid_and_driver_status_when_the_rows_vote_for_it()
    {
        // Both rows set bytes 43 and 44 (4 and 7 in row 0, 3 and 12 in row 1), each with 2 at
        // offset 45.
        Packet Swapped(int format) => new Packet(format, PacketIds.LapData, 22 * 57).U8(43, 4).U8(44, 7).U8(45, 2)
            .U8(57 + 43, 3).U8(57 + 44, 12).U8(57 + 45, 2);

        var rows25 = PacketParser.ReadLapPacket(new YearLayout(2025), Swapped(2025).Bytes);
        var rows24 = PacketParser.ReadLapPacket(new YearLayout(2024), Swapped(2024).Bytes);

        // For 2025 the rows lead the parser to read byte 44 as the grid position and byte 43 as
        // the driver status. For 2024, 43 stays the grid and 44 the status.
        Assert.Equal((7, 4, 12, 3), (rows25[0].GridPos, rows25[0].DriverStatus, rows25[1].GridPos, rows25[1].DriverStatus));
        Assert.Equal((4, 7), (rows24[0].GridPos, rows24[0].DriverStatus));
    }

    [Fact]
    public void Participants_have_48_or_32_byte_names_the_2026_offsets_and_livery_colours()
    {
        var longName = new string('N', 40);
        // The 40-character name comes back whole. Team is at row offset 3 and race number at 5.
        var p24 = new Packet(2024, PacketIds.Participants, 1 + 22 * 60).U8(0, 2).U8(1 + 3, 6).U8(1 + 5, 44).Text(1 + 7, longName);
        // Byte 44 is 2 and two RGB triples follow from 45. The unset byte 46 reads 00, which gives
        // "#FF0010" and then "#010203".
        var p25 = new Packet(2025, PacketIds.Participants, 1 + 22 * 57).U8(0, 2).Text(1 + 57 + 7, "Bravo")
            .U8(1 + 57 + 44, 2).U8(1 + 57 + 45, 255).U8(1 + 57 + 47, 16).U8(1 + 57 + 48, 1).U8(1 + 57 + 49, 2).U8(1 + 57 + 50, 3);
        // 2026 rows are 60 bytes for 24 cars, with team at 5, number at 8, name at 10 and one
        // colour, 10, 20, 30, which reads "#0A141E".
        var p26 = new Packet(2026, PacketIds.Participants, 1 + 24 * 60).U8(0, 1).U8(1 + 5, 9).U8(1 + 8, 81)
            .Text(1 + 10, "Cobalt").U8(1 + 47, 1).U8(1 + 48, 10).U8(1 + 49, 20).U8(1 + 50, 30);

        var r24 = PacketParser.ReadParticipants(new YearLayout(2024), p24.Bytes);
        var r25 = PacketParser.ReadParticipants(new YearLayout(2025), p25.Bytes);
        var r26 = PacketParser.ReadParticipants(new YearLayout(2026), p26.Bytes);

        Assert.Equal((2, longName, 6, 44), (r24.numCars, r24.names[0], r24.teams[0], r24.numbers[0]));
        Assert.Equal("Bravo", r25.names[1]);
        Assert.Equal(["#FF0010", "#010203"], r25.colours[1]);
        Assert.Equal(("Cobalt", 9, 81), (r26.names[0], r26.teams[0], r26.numbers[0]));
        Assert.Equal(["#0A141E"], r26.colours[0]);
    }

    [Fact]
    public void Session_takes_the_worst_flag_and_keeps_the_forecast_of_its_own_session_type()
    {
        // Three marshal zones of five bytes (float start, then flag byte) follow the count at 18.
        // Three eight-byte forecast samples follow the count at 126, each with session type at
        // byte 0, minutes at 1 and rain at 7.
        var data = new Packet(2025, PacketIds.Session, 724).U8(6, 15).U8(18, 3)
            .F32(19, 0.1f).U8(23, 1).F32(24, 0.5f).U8(28, 3).F32(29, 1.5f).U8(33, 4)
            .U8(126, 3)
            .U8(127, 10).U8(127 + 1, 0).U8(127 + 7, 90)
            .U8(135, 15).U8(135 + 1, 10).U8(135 + 7, 20)
            .U8(143, 15).U8(143 + 1, 5).U8(143 + 7, 40).Bytes;

        var session = PacketParser.ReadSession(new YearLayout(2025), data, default);

        Assert.Equal("Red", session.CurrentFlag);
        Assert.Equal(["Green", "Yellow"], session.MarshalZones.Select(z => z.Flag));
        // Only samples of the session's own type 15 remain, so the type-10 sample and its 90
        // percent drop out. The rain reading of 40 is the 5-minute sample's.
        Assert.Equal([10, 5], session.WeatherForecast.Select(f => f.TimeOffsetMin));
        Assert.Equal(40, session.RainPercent);
        Assert.True(session.RainPercentAvailable);
    }

    [Fact]
    public void Session_of_2026_reads_aero_and_DRS_zones_and_the_start_reaction()
    {
        // 2026 extends the body: 2 at 725 with float pairs (0.2, 0.3) and (0.5, 0.4) from 726, a
        // DRS pair from 856 after the count at 855, and a float at 888. Only the first aero pair
        // comes back.
        var data = new Packet(2026, PacketIds.Session, 892).U8(725, 2)
            .F32(726, 0.2f).F32(730, 0.3f).F32(734, 0.5f).F32(738, 0.4f)
            .U8(855, 1).F32(856, 0.6f).F32(860, 0.7f).F32(888, 0.2346f).Bytes;

        var session = PacketParser.ReadSession(new YearLayout(2026), data, default);

        Assert.Equal((0.2, 0.3), (session.ActiveAeroZones.Single().Start, session.ActiveAeroZones.Single().End));
        Assert.Equal((0.6, 0.7), (session.DrsZones.Single().Start, session.DrsZones.Single().End));
        // 0.2346 s rounds to 235 ms.
        Assert.Equal(235, session.StartReactionTimeMs);
    }

    [Fact]
    public void Penalty_events_give_text_priority_and_the_collision_warning()
    {
        // Detail byte 6 is the driver (0 Alpha, 1 Bravo) and byte 7 the other driver, where 255
        // gives null. Byte 8, 5, is the seconds shown in the penalty text.
        var warning = Event(2025, "PENA", 5, 3, 0, 1, 255, 3);
        var timePenalty = Event(2025, "PENA", 4, 17, 1, 255, 5, 3);

        Assert.Equal("Alpha — Collision Warning", warning.Text);
        Assert.Equal((true, true, 1, 1), (warning.IsWarning, warning.IsCollisionWarning, warning.InfractionPriority, warning.OtherDriverIdx));
        Assert.Equal("Bravo — Pit Lane Speeding, 5 Second Penalty", timePenalty.Text);
        Assert.Equal((false, false, 3, null), (timePenalty.IsWarning, timePenalty.IsCollisionWarning, timePenalty.InfractionPriority, timePenalty.OtherDriverIdx));
    }

    [Fact]
    public void Retirement_DRS_and_collision_events_read_the_reason_and_severity_bytes_their_format_has()
    {
        // 2025 reads the reason byte after the driver (3 here), while 2024 reports a plain
        // retirement.
        Assert.Equal("Alpha — terminal damage", Event(2025, "RTMT", 0, 3).Text);
        Assert.Equal("Alpha — retired", Event(2024, "RTMT", 0, 3).Text);
        Assert.Equal("DRS disabled — wet track", Event(2025, "DRSD", 0).Text);
        Assert.Equal("DRS disabled", Event(2024, "DRSD", 0).Text);
        // Bytes 4 and 5 are the two drivers and byte 6, 2, is read by 2026 as "high". 2025 reads
        // no severity, so it reports -1.
        var collision26 = Event(2026, "COLL", 0, 1, 2);
        Assert.Equal(("Contact (high): Alpha and Bravo", 2), (collision26.Text, collision26.CollisionSeverity));
        Assert.Equal(-1, Event(2025, "COLL", 0, 1, 2).CollisionSeverity);
        // An unknown code yields null instead of an event.
        Assert.Null(PacketParser.ReadEvent(new YearLayout(2025), new Packet(2025, PacketIds.Event, 16).Text(0, "ABCD").Bytes, default, Names));
    }

    [Fact]
    public void Damage_components_move_with_the_ERS_fault_byte_of_2022_and_the_blister_bytes_of_2025()
    {
        // 2021 rows are 39 bytes, with gearbox at 31, engine at 32 and ICE wear at 36.
        var d21 = PacketParser.ReadDamage(new YearLayout(2021), new Packet(2021, PacketIds.Damage, 22 * 39).U8(31, 7).U8(32, 8).U8(36, 9).Bytes)[0];
        // In 42-byte rows, 2022 puts the ERS fault byte at 31. Gearbox moves to 32, engine to 33,
        // and engine-blown sits at 40.
        var d22 = PacketParser.ReadDamage(new YearLayout(2022), new Packet(2022, PacketIds.Damage, 22 * 42).U8(31, 1).U8(32, 7).U8(33, 8).U8(40, 1).Bytes)[0];
        // 2025 rows are 46 bytes: tyre-wear floats first, front-left wing at 28, then ERS fault,
        // gearbox and engine-blown at 35, 36 and 44.
        var d25 = PacketParser.ReadDamage(new YearLayout(2025), new Packet(2025, PacketIds.Damage, 22 * 46)
            .F32(0, 12.5f).U8(28, 30).U8(35, 1).U8(36, 7).U8(44, 1).Bytes)[0];

        Assert.Equal((0, 7, 8, 9), (d21.ErsFault, d21.Gearbox, d21.Engine, d21.EngineIceWear));
        Assert.Equal((1, 7, 8, 1), (d22.ErsFault, d22.Gearbox, d22.Engine, d22.EngineBlown));
        Assert.Equal((12.5, 30, 1, 7, 1), (d25.TyreWear[0], d25.FrontLeftWing, d25.ErsFault, d25.Gearbox, d25.EngineBlown));
    }

    private static State.RcEvent Event(int format, string code, params int[] details)
    {
        var packet = new Packet(format, PacketIds.Event, 16).Text(0, code);
        for (int i = 0; i < details.Length; i++) packet.U8(4 + i, details[i]);
        return PacketParser.ReadEvent(new YearLayout(format), packet.Bytes, default, Names);
    }
}
