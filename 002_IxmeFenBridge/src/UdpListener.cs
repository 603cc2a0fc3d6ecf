/*
 * Receives telemetry datagrams on a UDP port, hands each one to the Reducer and counts packets for
 * the status line. RunAsync binds to all IPv4 interfaces and loops until cancelled, while
 * HandleDatagram walks the received bytes header by header.
 */
using System.Net;
using System.Net.Sockets;
using IxmeFen.Bridge.Parsing;
using IxmeFen.Bridge.State;

namespace IxmeFen.Bridge;

public sealed class UdpListener : IAsyncDisposable
{
    private readonly int _port;
    private readonly Reducer _reducer;
    private Socket? _socket;

    public long PacketsSeen { get; private set; }

    public event Action<string>? OnNotice;

    public UdpListener(int port, Reducer reducer)
    {
        _port = port;
        _reducer = reducer;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
        _socket.Bind(new IPEndPoint(IPAddress.Any, _port));
        OnNotice?.Invoke($"Listening for F1 UDP telemetry on 0.0.0.0:{_port} …");

        var buffer = new byte[4096];
        while (!ct.IsCancellationRequested)
        {
            int n;
            // Cancellation ends the loop, and socket errors are skipped so that one bad receive
            // does not stop listening.
            try { n = await _socket.ReceiveAsync(buffer, ct); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }

            HandleDatagram(buffer.AsSpan(0, n));
        }
    }

    internal void HandleDatagram(ReadOnlySpan<byte> data)
    {
        var offset = 0;
        // A slice shorter than 24 bytes cannot hold a header, so parsing stops there.
        while (offset + 24 <= data.Length)
        {
            var rest = data[offset..];
            if (!PacketParser.TryReadHeader(rest, out var hdr)) break;

            // EstimatePacketLength returns the whole remaining length, so each datagram is passed
            // to the reducer once and the loop ends after a single pass.
            var consumed = ConsumePacket(rest, hdr);
            if (consumed <= 0) break;
            offset += consumed;
        }
    }

    private int ConsumePacket(ReadOnlySpan<byte> slice, PacketHeader hdr)
    {
        // A packet whose format differs from the reducer's current layout still reaches the
        // reducer but is not added to PacketsSeen; only packets that match count toward the rate.
        if (_reducer.Layout.Format != hdr.Format)
        {
            _reducer.OnDatagram(slice);
            OnNotice?.Invoke($"Telemetry format changed → {YearLayout.GameName(hdr.Format, hdr.GameYear)} " +
                             $"(format {hdr.Format}, game {hdr.Major}.{hdr.Minor:00})");
        }
        else
        {
            PacketsSeen++;
            _reducer.OnDatagram(slice);
        }

        return EstimatePacketLength(hdr.PacketId, slice.Length);
    }

    private static int EstimatePacketLength(int packetId, int remaining)
    {
        return remaining;
    }

    public ValueTask DisposeAsync()
    {
        _socket?.Dispose();
        return ValueTask.CompletedTask;
    }
}
