/*
 * Keeps one relay connection at a time: RunAsync creates a new ClientWebSocket for each attempt
 * with a bearer Authorization header, connects, then hands the socket to SendLoopAsync. That loop
 * polls both provider delegates and serializes their results through the shared JsonOpts. An
 * exception or a socket leaving Open ends the attempt and clears Connected, and RunAsync retries
 * after the backoff; cancellation stops both loops.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxmeFen.Bridge.State;

namespace IxmeFen.Bridge.Cloud;

/// <summary>
/// Maintains the outbound WebSocket to the relay: authenticate, then stream snapshots
/// (2 Hz) and motion frames (10 Hz), with keepalive pings. Reconnects with backoff.
/// </summary>
public sealed class WsPublisher : IAsyncDisposable
{
    private readonly Uri _endpoint;
    private readonly string _token;
    private readonly Func<PublishState> _snapshotProvider;
    private readonly Func<MotionFrame> _motionProvider;
    private readonly int _stateIntervalMs;
    private readonly int _motionIntervalMs;
    public bool Connected { get; private set; }
    public event Action<string>? OnNotice;

    public WsPublisher(Uri endpoint, string token, Func<PublishState> snapshotProvider,
        Func<MotionFrame> motionProvider, int stateIntervalMs = 500, int motionIntervalMs = 100)
    {
        _endpoint = endpoint; _token = token;
        _snapshotProvider = snapshotProvider; _motionProvider = motionProvider;
        _stateIntervalMs = stateIntervalMs; _motionIntervalMs = motionIntervalMs;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Doubles after each failed or lost connection (1 s, 2 s, 4 s, 8 s, 16 s, then capped at
        // 30 s) and drops back to 1 s only after a successful connect.
        int backoffMs = 1000;
        while (!ct.IsCancellationRequested)
        {
            using var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Authorization", "Bearer " + _token);
            try
            {
                await ws.ConnectAsync(_endpoint, ct);
                // Set before the send loop so the catch below, which runs before finally, can tell
                // a lost connection from a failed connect.
                Connected = true;
                backoffMs = 1000;
                OnNotice?.Invoke("Relay connected → " + _endpoint.Host);
                await SendLoopAsync(ws, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { OnNotice?.Invoke((Connected ? "Relay lost: " : "Relay connect failed: ") + ex.Message); }
            finally { Connected = false; }

            OnNotice?.Invoke($"Reconnecting in {backoffMs / 1000}s …");
            try { await Task.Delay(backoffMs, ct); } catch (OperationCanceledException) { break; }
            backoffMs = Math.Min(backoffMs * 2, 30000);
        }
    }

    private async Task SendLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        int pingCounter = 0;
        // Starting at zero makes the first pass send a snapshot at once.
        long lastStateAt = 0;
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // Snapshots wait for enough elapsed milliseconds while motion goes out every pass.
            // With 500 ms and 100 ms passes, about every fifth pass also carries a snapshot, and
            // the time spent sending makes both rates slightly slower than nominal.
            long now = Environment.TickCount64;
            if (now - lastStateAt >= _stateIntervalMs)
            {
                var snap = _snapshotProvider();
                if (snap != null && snap.Drivers.Count > 0)
                    await SendJsonAsync(ws, snap, ct);
                lastStateAt = now;
            }
            var motion = _motionProvider();
            if (motion != null && motion.Positions.Count > 0)
                await SendJsonAsync(ws, motion, ct);

            if (++pingCounter % 250 == 0) // ~ every 25 s at 10 Hz
                await ws.SendAsync(Encoding.UTF8.GetBytes("{\"t\":\"ping\"}"),
                    WebSocketMessageType.Text, true, ct);

            // If cancelled here, the exception propagates to RunAsync, which stops; a closed
            // socket instead ends this loop normally and leads to a reconnect.
            await Task.Delay(_motionIntervalMs, ct);
        }
    }

    internal static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static async Task SendJsonAsync<T>(ClientWebSocket ws, T value, CancellationToken ct)
    {
        string json = JsonSerializer.Serialize(value, JsonOpts);
        await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, ct);
    }

    /// <summary>
    /// Nothing to release: RunAsync's using disposes each socket when its attempt ends.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
