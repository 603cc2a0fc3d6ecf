/*
 * Runs WsPublisher.RunAsync against a WebSocket server on loopback, and against a free port with
 * nothing listening. Notices raised through OnNotice are collected under a lock, because they come
 * from the publisher's loop while the test polls them. Each test cancels its token once the notice
 * it waits for shows up, then awaits the run before asserting. A 20-second token bounds each test.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using IxmeFen.Bridge.Cloud;
using IxmeFen.Bridge.State;
using Xunit;

namespace IxmeFen.Bridge.Tests;

/// <summary>
/// B8: the uplink against a WebSocket server on loopback, and against a port that refuses.
/// </summary>
public sealed class WsPublisherTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own port and notice list.
    /// </summary>
    private readonly int _port = FreePort();
    private readonly List<string> _notices = [];

    [Fact]
    public async Task Sends_the_bearer_token_motion_frames_and_state_only_once_there_are_drivers()
    {
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{_port}/");
        server.Start();
        int stateCalls = 0;
        var empty = new PublishState { Session = new SessionInfo(), Drivers = [] };
        var full = new PublishState { Session = new SessionInfo(), Drivers = [new DriverRow { Name = "Alpha", Pos = 1 }] };
        var motion = new MotionFrame { Positions = [new MotionPosition { Idx = 0, Speed = 250 }] };
        // The first state call yields no drivers and later calls yield one. The receive loop stops
        // at the first "state" frame, so finding Alpha in that frame shows that no state frame
        // went out while the driver list was empty.
        var publisher = Publisher(() => stateCalls++ == 0 ? empty : full, () => motion);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var run = publisher.RunAsync(cts.Token);

        var context = await server.GetContextAsync();
        Assert.Equal("/ws/publish", context.Request.Url!.AbsolutePath);
        Assert.Equal("Bearer bridge-token-1", context.Request.Headers["Authorization"]);
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var kinds = new List<string>();
        JsonElement frame;
        do
        {
            frame = await Receive(socket, cts.Token);
            kinds.Add(frame.GetProperty("t").GetString()!);
        } while (kinds[^1] != "state");
        // Aborting drops the connection without a close handshake, and the publisher must then
        // report "Relay lost: ".
        context.Response.Abort();
        while (!Noticed(n => n.StartsWith("Relay lost: "))) await Task.Delay(50, cts.Token);
        cts.Cancel();
        await run;

        Assert.Equal("Relay connected → 127.0.0.1", _notices[0]);
        Assert.Contains("motion", kinds);
        Assert.True(stateCalls >= 2);
        Assert.Equal("Alpha", frame.GetProperty("drivers")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task A_refused_connection_is_retried_with_a_growing_backoff()
    {
        var publisher = Publisher(() => null!, () => new MotionFrame());
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var run = publisher.RunAsync(cts.Token);
        while (!Noticed(n => n == "Reconnecting in 2s …")) await Task.Delay(50, cts.Token);
        cts.Cancel();
        await run;

        Assert.StartsWith("Relay connect failed: ", _notices[0]);
        Assert.Equal("Reconnecting in 1s …", _notices[1]);
    }

    private WsPublisher Publisher(Func<PublishState> state, Func<MotionFrame> motion)
    {
        var publisher = new WsPublisher(new Uri($"ws://127.0.0.1:{_port}/ws/publish"), "bridge-token-1", state, motion);
        publisher.OnNotice += notice => { lock (_notices) _notices.Add(notice); };
        return publisher;
    }

    private bool Noticed(Func<string, bool> match) { lock (_notices) return _notices.Any(match); }

    private static async Task<JsonElement> Receive(WebSocket socket, CancellationToken ct)
    {
        // Only what one receive returns is parsed, so each frame must arrive whole, within 64 KiB,
        // in a single read.
        var buffer = new byte[64 * 1024];
        var result = await socket.ReceiveAsync(buffer, ct);
        return JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)).RootElement;
    }

    internal static int FreePort()
    {
        // Port 0 lets the OS pick a free port. Stopping the probe releases it so the test's own
        // server or client can use it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
