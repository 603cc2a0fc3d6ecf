/*
 * Drives a Reducer directly with datagrams and checks the snapshot that BuildSnapshot returns.
 * Laps turns Car records into lap-data rows in the 43-byte 2021–2022 layout or the 57-byte 2024+
 * layout. The other helpers build event, session, status and 2020 lap packets. Each call sets its
 * own session time, because crossings and flashbacks are judged by that time moving forward or
 * back.
 */
using IxmeFen.Bridge.Parsing;
using IxmeFen.Bridge.State;
using Xunit;

namespace IxmeFen.Bridge.Tests;

/// <summary>
/// The snapshot rules of the Reducer: resets, flashbacks, laps and sectors, pit visits, gaps,
/// classification, history, tyres and the per-car packets of each format.
/// </summary>
public sealed class ReducerTests
{
    /// <summary>
    /// Total goes into the total-distance float and ScDelta into a float that surfaces unchanged as
    /// the safety-car gap. Pit is the pit-status byte and LaneMs the pit-lane time.
    /// </summary>
    private sealed record Car(int Pos, int Lap, long CurrentMs = 0, long LastMs = 0, int S1 = 0, int S2 = 0,
        float Total = 0, int Pit = 0, int FrontMs = 0, int LeaderMs = 0, float ScDelta = 0, int LaneMs = 0);

    [Fact]
    public void A_new_session_uid_or_a_new_session_type_resets_the_session()
    {
        var reducer = New(2025);
        reducer.OnDatagram(Laps(2025, 10, new Car(1, 1)));
        reducer.OnDatagram(Event(2025, 10, "OVTK"));
        Assert.NotNull(reducer.BuildSnapshot().Events);

        // Session UID 8 differs from Packet's default of 7, so this lobby packet starts a new
        // session and clears drivers and events.
        reducer.OnDatagram(new Packet(2025, PacketIds.Lobby, 10, sessionUid: 8).Bytes);
        var afterUid = reducer.BuildSnapshot();
        Assert.Null(afterUid.Events);
        Assert.Empty(afterUid.Drivers);

        reducer.OnDatagram(Session(2025, 10, type: 15));
        reducer.OnDatagram(Event(2025, 10, "OVTK"));
        // Switching the type from 15 to 10 under the same UID also resets, and type 10 shows as
        // "SS Q1".
        reducer.OnDatagram(Session(2025, 10, type: 10));
        var afterType = reducer.BuildSnapshot();
        Assert.Null(afterType.Events);
        Assert.Equal("SS Q1", afterType.Session.SessionType);
    }

    [Fact]
    public void A_completed_lap_goes_into_history_with_S3_and_sector_bests_and_implausible_sectors_are_dropped()
    {
        var reducer = New(2025);
        // Car 1: 90000 − 30000 − 29000 = 31000. Car 2's S1 of 5000 would leave S3 = 91000 − 5000 −
        // 29000 = 57000, so its splits are dropped and S1, S3 and best S1 read 0.
        reducer.OnDatagram(Laps(2025, 10, new Car(1, 1, 60000, S1: 30000, S2: 29000), new Car(2, 1, 60000, S1: 5000, S2: 29000)));
        reducer.OnDatagram(Laps(2025, 11, new Car(1, 2, 900, LastMs: 90000), new Car(2, 2, 900, LastMs: 91000)));

        var drivers = reducer.BuildSnapshot().Drivers;

        var lap = Assert.Single(drivers[0].LapHistory);
        Assert.Equal((1, 90000L, 30000L, 29000L, 31000L), (lap.Lap, lap.TimeMs, lap.S1Ms, lap.S2Ms, lap.S3Ms));
        Assert.Equal((30000L, 29000L, 31000L), (drivers[0].BestS1Ms, drivers[0].BestS2Ms, drivers[0].BestS3Ms));
        var dropped = Assert.Single(drivers[1].LapHistory);
        Assert.Equal((0L, 0L, 0L), (dropped.S1Ms, dropped.S3Ms, drivers[1].BestS1Ms));
    }

    [Fact]
    public void A_flashback_trims_later_events_and_laps_and_rebuilds_the_bests()
    {
        var reducer = New(2025);
        reducer.OnDatagram(Laps(2025, 10, new Car(1, 1, 60000, S1: 30000, S2: 29000)));
        reducer.OnDatagram(Laps(2025, 11, new Car(1, 2, 900, LastMs: 90000)));
        reducer.OnDatagram(Laps(2025, 50, new Car(1, 2, 60000, LastMs: 90000, S1: 28000, S2: 28000)));
        reducer.OnDatagram(Laps(2025, 51, new Car(1, 3, 900, LastMs: 85000)));
        reducer.OnDatagram(Event(2025, 51, "OVTK"));
        // The best lap is raised from the last-lap times while a snapshot is built, so the next shows it.
        reducer.BuildSnapshot();
        Assert.Equal(85000, reducer.BuildSnapshot().Drivers[0].BestMs);

        // Session time falling from 51 to 30 is a flashback. Lap 2's entry, its 28000 S1 and the
        // overtake are removed, so the bests fall back to lap 1's 90000 and 30000.
        reducer.OnDatagram(Laps(2025, 30, new Car(1, 2, 19000, LastMs: 90000)));

        var snapshot = reducer.BuildSnapshot();
        var driver = snapshot.Drivers[0];
        Assert.Null(snapshot.Events);
        Assert.Equal([1], driver.LapHistory.Select(l => l.Lap));
        Assert.Equal((90000L, 30000L, 0), (driver.BestMs, driver.BestS1Ms, driver.Overtakes));
    }

    [Fact]
    public void A_pit_visit_lands_on_the_lap_it_entered_on_and_session_history_keeps_it()
    {
        var reducer = New(2025);
        reducer.OnDatagram(Laps(2025, 10, new Car(1, 1, 60000, S1: 30000, S2: 29000, Pit: 1, LaneMs: 15000)));
        // The car is still in the pit when lap 2 starts, so the visit lands on lap 1 with the
        // latest lane time, 20000 rather than 15000.
        reducer.OnDatagram(Laps(2025, 11, new Car(1, 2, 900, LastMs: 95000, Pit: 1, LaneMs: 20000)));
        reducer.OnDatagram(Laps(2025, 12, new Car(1, 2, 1900, LastMs: 95000)));
        var observed = Assert.Single(reducer.BuildSnapshot().Drivers[0].LapHistory);
        Assert.Equal((true, 20000), (observed.PitLap, observed.PitLaneTimeMs));

        // There is a lap row at 7 with 93000 ms and sectors 30000, 31000 and 32000. After 100 rows
        // of 14 bytes, the stint block at 1407 carries 255, 18 and 17.
        var history = new Packet(2025, PacketIds.SessionHistory, 7 + 100 * 14 + 8 * 3, sessionTime: 12)
            .U8(1, 1).U8(2, 1).U32(7, 93000).U16(11, 30000).U16(14, 31000).U16(17, 32000).U8(20, 1)
            .U8(1407, 255).U8(1408, 18).U8(1409, 17);
        reducer.OnDatagram(history.Bytes);

        var driver = reducer.BuildSnapshot().Drivers[0];
        var merged = Assert.Single(driver.LapHistory);
        // The history's lap time and visual compound replace the observed ones, while the pit
        // flags taken from lap data stay.
        Assert.Equal((93000L, 17, true, 20000), (merged.TimeMs, merged.CompoundVisual, merged.PitLap, merged.PitLaneTimeMs));
        Assert.Equal(32000, driver.BestS3Ms);
    }

    [Fact]
    public void Gaps_come_from_native_deltas_and_a_car_over_70_percent_of_a_lap_behind_is_lapped()
    {
        var reducer = New(2025);
        reducer.OnDatagram(Session(2025, 10, type: 15, trackLength: 5000));
        // Car 3 is 9000 − 3000 = 6000 m behind on a 5000 m track, 120% of a lap, so it is lapped
        // and reads 100001 for both gap and interval. Car 2's 1500 ms deltas give 1.5 s.
        reducer.OnDatagram(Laps(2025, 10, new Car(1, 2, Total: 9000), new Car(2, 2, Total: 8900, FrontMs: 1500, LeaderMs: 1500),
            new Car(3, 1, Total: 3000, FrontMs: 20000, LeaderMs: 21500)));

        var drivers = reducer.BuildSnapshot().Drivers;

        Assert.Equal((null, 1.5, 1.5), (drivers[0].Gap, drivers[1].Gap, drivers[1].Interval));
        Assert.Equal((100001.0, 100001.0), (drivers[2].Gap, drivers[2].Interval));
    }

    [Fact]
    public void Without_native_deltas_gaps_come_from_line_crossings_and_give_way_to_the_safety_car_delta()
    {
        var reducer = New(2022);
        // 2022 has no native deltas. The leader crosses at 100 s and car 2 at 102.5 s, a 2.5 s gap
        // to the leader and to the car ahead.
        reducer.OnDatagram(Laps(2022, 99, new Car(1, 1, 80000), new Car(2, 1, 78000)));
        reducer.OnDatagram(Laps(2022, 100, new Car(1, 2, 100), new Car(2, 1, 79000)));
        reducer.OnDatagram(Laps(2022, 102.5f, new Car(1, 2, 2600), new Car(2, 2, 100)));
        var second = reducer.BuildSnapshot().Drivers[1];
        Assert.Equal((2.5, 2.5), (second.Gap, second.Interval));

        // With the safety-car byte at 1, car 2's 3.25 s safety-car delta becomes its gap and the
        // interval becomes null.
        reducer.OnDatagram(Session(2022, 103, type: 10, safetyCar: 1));
        reducer.OnDatagram(Laps(2022, 103, new Car(1, 2, 3100), new Car(2, 2, 600, ScDelta: 3.25f)));

        second = reducer.BuildSnapshot().Drivers[1];
        Assert.Equal((3.25, null), (second.Gap, second.Interval));

        // Nine leader crossings against eight: the car's eighth still pairs with the leader's eighth.
        var race = New(2022);
        for (int lap = 1; lap <= 9; lap++)
        {
            race.OnDatagram(Laps(2022, lap * 100 - 1, new Car(1, lap, 80000), new Car(2, lap, 78000)));
            race.OnDatagram(Laps(2022, lap * 100, new Car(1, lap + 1, 100), new Car(2, lap, 79000)));
            if (lap < 9) race.OnDatagram(Laps(2022, lap * 100 + 2.5f, new Car(1, lap + 1, 2600), new Car(2, lap + 1, 100)));
        }
        second = race.BuildSnapshot().Drivers[1];
        Assert.Equal((2.5, 2.5), (second.Gap, second.Interval));
    }

    [Fact]
    public void Final_classification_overrides_position_result_points_and_best_lap()
    {
        var reducer = New(2025);
        reducer.OnDatagram(Laps(2025, 10, new Car(2, 3, LastMs: 95000)));
        // The row starts at body offset 1: position 1, grid 4 at 3, points 25 at 4, status 3 at 6,
        // best lap 88000 at 8, race time 300.5 at 12, penalties 5 at 20. These replace lap data's
        // P2 and 95000.
        reducer.OnDatagram(new Packet(2025, PacketIds.FinalClassification, 1 + 22 * 46).U8(0, 1)
            .U8(1, 1).U8(3, 4).U8(4, 25).U8(6, 3).U32(8, 88000).F64(12, 300.5).U8(20, 5).Bytes);

        var driver = reducer.BuildSnapshot().Drivers[0];

        Assert.Equal((1, 4, 25, 3, 88000L, 300.5, 5), (driver.Pos, driver.GridPos, driver.ChampionshipPoints,
            driver.ResultStatus, driver.BestMs, driver.FinalRaceTimeSeconds, driver.PenaltiesSec));

        var r2020 = New(2020);
        r2020.OnDatagram(Laps2020());
        // 2020 holds the best lap as float seconds at 7: 35.087 s becomes 35087 ms.
        r2020.OnDatagram(new Packet(2020, PacketIds.FinalClassification, 1 + 22 * 37).U8(0, 1).U8(1, 1).F32(7, 35.087f).Bytes);
        Assert.Equal(35087L, r2020.BuildSnapshot().Drivers[0].BestMs);
    }

    [Fact]
    public void Tyre_sets_keep_only_available_or_fitted_sets_and_stints_follow_the_compound()
    {
        var reducer = New(2025);
        reducer.OnDatagram(Laps(2025, 10, new Car(1, 3)));
        // Sets are 10-byte rows from offset 1. Set 0 is visual 16, available, with −500 stored as
        // 16 bits and read back signed. Set 1 is visual 17 and fitted. Set 2, visual 18, is
        // neither, so it is dropped along with the empty rows.
        reducer.OnDatagram(new Packet(2025, PacketIds.TyreSets, 202)
            .U8(1 + 1, 16).U8(1 + 3, 1).U16(1 + 7, -500).U8(11 + 1, 17).U8(11 + 9, 1).U8(21 + 1, 18).Bytes);
        reducer.OnDatagram(Status(visual: 16, age: 2));
        var sets = reducer.BuildSnapshot().Drivers[0].TyreSets;
        Assert.Equal([(16, -500, false), (17, 0, true)], sets.Select(s => (s.VisualCompound, s.LapDeltaMs, s.Fitted)));

        reducer.OnDatagram(Laps(2025, 11, new Car(1, 4)));
        // At lap 4 the compound changes to 17 with age 0, which closes the first stint on lap 3
        // and opens one on lap 4. The first stint began on lap 3 − 2 = 1.
        reducer.OnDatagram(Status(visual: 17, age: 0));

        var stints = reducer.BuildSnapshot().Drivers[0].Stints;
        Assert.Equal([(16, 1, 3), (17, 4, 4)], stints.Select(s => (s.CompoundVisual, s.StartLap, s.EndLap)));
    }

    [Fact]
    public void Damage_telemetry_and_status_land_on_their_car_in_each_format()
    {
        var r2020 = New(2020);
        r2020.OnDatagram(Laps2020());
        // 2020 carries damage in 60-byte status rows: wear 40 at 25, visual compound 16 at 30,
        // front wing 20 at 36, engine 5 at 40, gearbox 6 at 41.
        r2020.OnDatagram(new Packet(2020, PacketIds.Status, 22 * 60).U8(25, 40).U8(30, 16).U8(36, 20).U8(40, 5).U8(41, 6).Bytes);
        var d2020 = r2020.BuildSnapshot().Drivers[0];
        Assert.Equal((40.0, 20, 5, 6, 16), (d2020.Damage.TyreWear[0], d2020.Damage.FrontLeftWing, d2020.Damage.Engine, d2020.Damage.Gearbox, d2020.CompoundVisual));

        var r2025 = New(2025);
        r2025.OnDatagram(Laps(2025, 10, new Car(1, 1)));
        r2025.OnDatagram(new Packet(2025, PacketIds.Damage, 22 * 46).U8(28, 30).Bytes);
        // In telemetry rows, speed 301 is 16 bits at offset 0 and gear 7 sits at 15.
        r2025.OnDatagram(new Packet(2025, PacketIds.Telemetry, 22 * 60 + 3).U16(0, 301).U8(15, 7).Bytes);
        var d2025 = r2025.BuildSnapshot().Drivers[0];
        Assert.Equal((30, 301, 7), (d2025.Damage.FrontLeftWing, d2025.Speed, d2025.Gear));

        var r2026 = New(2026);
        r2026.OnDatagram(Laps(2026, 10, new Car(1, 1)));
        // Telemetry2 has 24 rows of 10 bytes. Row 0's bytes 0, 1, 2–3, 4 and 8 give the five
        // fields asserted below.
        r2026.OnDatagram(new Packet(2026, PacketIds.Telemetry2, 24 * 10).U8(0, 2).U8(1, 1).U16(2, 150).U8(4, 1).U8(8, 1).Bytes);
        var d2026 = r2026.BuildSnapshot().Drivers[0];
        Assert.Equal((2, true, 150, true, true), (d2026.ActiveAeroMode, d2026.ActiveAeroAvailable,
            d2026.ActiveAeroActivationDistanceM, d2026.OvertakeAvailable, d2026.Uses2026Regulations));
    }

    /// <summary>
    /// The game-year byte is the format's last two digits.
    /// </summary>
    private static Reducer New(int format) => new(new YearLayout(format), (byte)(format % 100));

    private static byte[] Event(int format, float time, string code) =>
        new Packet(format, PacketIds.Event, 16, sessionTime: time).Text(0, code).U8(4, 0).U8(5, 1).Bytes;

    private static byte[] Session(int format, float time, int type, int trackLength = 0, int safetyCar = 0) =>
        new Packet(format, PacketIds.Session, 724, sessionTime: time).U16(4, trackLength).U8(6, type).U8(124, safetyCar).Bytes;

    private static byte[] Status(int visual, int age) =>
        new Packet(2025, PacketIds.Status, 22 * 55, sessionTime: 11).U8(25, visual).U8(26, visual).U8(27, age).Bytes;

    /// <summary>2020 lap data (53-byte rows, times in float seconds): car 0 is P1 on lap 1, active.</summary>
    private static byte[] Laps2020() => new Packet(2020, PacketIds.LapData, 22 * 53).U8(44, 1).U8(45, 1).U8(52, 2).Bytes;

    /// <summary>Lap data in the 2021-2022 layout (43-byte rows) or the 2024+ layout (57-byte rows).</summary>
    private static byte[] Laps(int format, float time, params Car[] cars)
    {
        bool old = format < 2023;
        int stride = old ? 43 : 57;
        var packet = new Packet(format, PacketIds.LapData, 22 * stride + 2, sessionTime: time);
        for (int i = 0; i < cars.Length; i++)
        {
            var c = cars[i];
            int o = i * stride;
            // The 57-byte layout puts S2 at 11 instead of 10 and moves every later field, so each
            // offset is picked per layout.
            packet.U32(o, c.LastMs).U32(o + 4, c.CurrentMs).U16(o + 8, c.S1).U16(o + (old ? 10 : 11), c.S2)
                .F32(o + (old ? 16 : 24), c.Total).F32(o + (old ? 20 : 28), c.ScDelta)
                .U8(o + (old ? 24 : 32), c.Pos).U8(o + (old ? 25 : 33), c.Lap).U8(o + (old ? 26 : 34), c.Pit)
                .U8(o + (old ? 36 : 45), 2).U8(o + (old ? 37 : 46), c.LaneMs > 0 ? 1 : 0).U16(o + (old ? 38 : 47), c.LaneMs);
            // Only the newer layout carries native front and leader deltas.
            if (!old) packet.U16(o + 14, c.FrontMs).U16(o + 17, c.LeaderMs);
        }
        return packet.Bytes;
    }
}
