/*
 * Feeds raw datagrams to a UdpListener that hands them to a Reducer starting on the 2023 format.
 * Each test then checks what the listener counts and reports, and what the Reducer's snapshot
 * serializes to. Notices are collected in a list so they can be asserted.
 */
using System.Text.Json;
using IxmeFen.Bridge.Cloud;
using IxmeFen.Bridge.Parsing;
using IxmeFen.Bridge.State;
using Xunit;

namespace IxmeFen.Bridge.Tests;

/// <summary>
/// B6 and B7: datagrams through UdpListener.HandleDatagram into the Reducer, as Program joins them.
/// </summary>
public sealed class IntakeTests
{
    private readonly Reducer _reducer = new(new YearLayout(2023), 23);
    private readonly List<string> _notices = [];
    private readonly UdpListener _listener;

    public IntakeTests()
    {
        _listener = new UdpListener(20777, _reducer);
        _listener.OnNotice += _notices.Add;
    }

    [Fact]
    public void Packets_of_the_current_format_are_counted_and_another_format_switches_the_layout()
    {
        _listener.HandleDatagram(new Packet(2023, PacketIds.Lobby, 100).Bytes);
        // Twenty bytes is shorter than either header size, so this datagram is neither counted nor
        // reported.
        _listener.HandleDatagram(new byte[20]);
        Assert.Equal(1, _listener.PacketsSeen);
        Assert.Empty(_notices);

        // A header of another format is not counted. It switches the Reducer's layout and raises
        // one notice, whose "game 1.02" comes from the major and minor version bytes that Packet
        // writes.
        _listener.HandleDatagram(new Packet(2025, PacketIds.Lobby, 100).Bytes);

        Assert.Equal(1, _listener.PacketsSeen);
        Assert.Equal(2025, _reducer.Layout.Format);
        Assert.Equal("Telemetry format changed → F1 25 (format 2025, game 1.02)", Assert.Single(_notices));
        // Once the layout has switched, packets of the new format are counted again.
        _listener.HandleDatagram(new Packet(2025, PacketIds.Lobby, 100).Bytes);
        Assert.Equal(2, _listener.PacketsSeen);
    }

    [Fact]
    public void Participants_session_lap_data_and_events_make_a_snapshot_of_named_drivers_in_position_order()
    {
        _listener.HandleDatagram(new Packet(2025, PacketIds.Lobby, 100).Bytes);
        // The body starts with a car count of 2, followed by 57-byte rows whose name field begins
        // 7 bytes in.
        var participants = new Packet(2025, PacketIds.Participants, 1 + 22 * 57).U8(0, 2)
            .Text(1 + 7, "Alpha").Text(1 + 57 + 7, "Bravo");
        // Session type 15 at offset 6 is what the snapshot shows as "RACE".
        var session = new Packet(2025, PacketIds.Session, 724).U8(3, 5).U16(4, 5000).U8(6, 15);
        _listener.HandleDatagram(participants.Bytes);
        _listener.HandleDatagram(session.Bytes);
        _listener.HandleDatagram(LapData(sessionTime: 10, lap: 1, currentMs: 60000, lastMs: 0).Bytes);
        // The lap number rising to 2 with a 90000 ms last lap closes lap 1: S3 = 90000 − 30000 −
        // 29000 = 31000.
        _listener.HandleDatagram(LapData(sessionTime: 11, lap: 2, currentMs: 900, lastMs: 90000).Bytes);
        // Byte 4 = 1 and byte 5 = 0 name Bravo as overtaking Alpha.
        _listener.HandleDatagram(new Packet(2025, PacketIds.Event, 16).Text(0, "OVTK").U8(4, 1).U8(5, 0).Bytes);

        var json = JsonSerializer.Serialize(_reducer.BuildSnapshot(), WsPublisher.JsonOpts);

        var root = JsonDocument.Parse(json).RootElement;
        Assert.Equal("state", root.GetProperty("t").GetString());
        Assert.Equal("RACE", root.GetProperty("session").GetProperty("sessionType").GetString());
        var drivers = root.GetProperty("drivers").EnumerateArray().ToList();
        // Bravo (car 1) is P1 and Alpha (car 0) is P2, so the list follows position, not car
        // index.
        Assert.Equal(["Bravo", "Alpha"], drivers.Select(d => d.GetProperty("name").GetString()));
        Assert.Equal([1, 2], drivers.Select(d => d.GetProperty("pos").GetInt32()));
        var lap = Assert.Single(drivers[1].GetProperty("lapHistory").EnumerateArray());
        Assert.Equal(90000, lap.GetProperty("timeMs").GetInt64());
        Assert.Equal(31000, lap.GetProperty("s3Ms").GetInt64());
        Assert.Equal("Bravo overtakes Alpha", root.GetProperty("events")[0].GetProperty("text").GetString());
    }

    /// <summary>F1 25 lap data: Alpha (car 0) runs second to Bravo (car 1), both on the same lap.</summary>
    private static Packet LapData(float sessionTime, int lap, long currentMs, long lastMs)
    {
        var packet = new Packet(2025, PacketIds.LapData, 22 * 57 + 2, sessionTime: sessionTime);
        for (int car = 0; car < 2; car++)
        {
            // Position at 32 is 2 − car, making car 0 P2 and car 1 P1. Lap at 33 is the same for
            // both cars.
            int o = car * 57;
            packet.U32(o, lastMs).U32(o + 4, currentMs).U16(o + 8, 30000).U16(o + 11, 29000)
                .U8(o + 32, 2 - car).U8(o + 33, lap).U8(o + 36, 2).U8(o + 43, 1 + car).U8(o + 44, 4).U8(o + 45, 2);
        }
        return packet;
    }
}
