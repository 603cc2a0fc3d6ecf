// STAND-IN: this is not the hosted live-timing relay service, which can't be had here. It is a
// small local replacement that does only what the bridge calls: it accepts the bridge's
// authenticated WebSocket at /ws/publish, prints one line per frame it receives, and serves the
// release manifest that the bridge's update check reads from wwwroot/downloads.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace IxmeFen.Stubs.Relay;

/// <summary>
/// Starts the stand-in relay: <c>--urls</c> sets the address, <c>--token</c> the bridge token it
/// accepts, and <c>--out FILE</c> appends every received frame to FILE as one line.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var token = builder.Configuration["token"] ?? "";
        var outPath = builder.Configuration["out"];
        if (token.Length == 0) Console.WriteLine("No --token given: every bridge connection is refused.");

        var app = builder.Build();
        app.UseStaticFiles();
        app.UseWebSockets();
        app.Map("/ws/publish", async context =>
        {
            if (token.Length == 0 || context.Request.Headers.Authorization != "Bearer " + token)
            {
                Console.WriteLine($"Refused a publisher from {context.Connection.RemoteIpAddress}: wrong or missing token");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            Console.WriteLine($"Bridge connected from {context.Connection.RemoteIpAddress}");
            await new FramePrinter(outPath).ReceiveAsync(socket, context.RequestAborted);
            Console.WriteLine("Bridge disconnected");
        });
        app.Run();
    }
}

/// <summary>
/// Reads one publisher's text frames and prints a line for each: state, motion (at most once a
/// second) and ping.
/// </summary>
internal sealed class FramePrinter
{
    private readonly string? _outPath;
    private DateTime _lastMotionLine = DateTime.MinValue;

    public FramePrinter(string? outPath) => _outPath = outPath;

    public async Task ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                if (result.MessageType == WebSocketMessageType.Text) Handle(text);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    }

    private void Handle(string text)
    {
        if (_outPath is not null) File.AppendAllText(_outPath, text + Environment.NewLine);
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var kind = root.TryGetProperty("t", out var t) ? t.GetString() : null;
        switch (kind)
        {
            case "state":
                Console.WriteLine(DescribeState(root));
                break;
            case "motion":
                if (DateTime.UtcNow - _lastMotionLine < TimeSpan.FromSeconds(1)) break;
                _lastMotionLine = DateTime.UtcNow;
                Console.WriteLine($"motion: {root.GetProperty("positions").GetArrayLength()} positions");
                break;
            default:
                Console.WriteLine(kind ?? "frame without a \"t\" field");
                break;
        }
    }

    private static string DescribeState(JsonElement root)
    {
        var session = root.GetProperty("session");
        var line = new StringBuilder()
            .Append($"state #{root.GetProperty("seq").GetInt64()} {session.GetProperty("sessionType").GetString()} ")
            .Append($"lap {session.GetProperty("lap").GetInt32()}/{session.GetProperty("totalLaps").GetInt32()} ")
            .Append($"flag {session.GetProperty("currentFlag").GetString()}");
        foreach (var driver in root.GetProperty("drivers").EnumerateArray())
        {
            line.Append($" | P{driver.GetProperty("pos").GetInt32()} {driver.GetProperty("name").GetString()} ")
                .Append($"L{driver.GetProperty("lap").GetInt32()} {DescribeGap(driver)}");
        }
        if (root.TryGetProperty("events", out var events) && events.GetArrayLength() > 0)
            line.Append($" | latest event: {events[0].GetProperty("text").GetString()}");
        return line.ToString();
    }

    /// <summary>
    /// The leader has no gap; 100000+n stands for n laps behind; anything else is seconds.
    /// </summary>
    private static string DescribeGap(JsonElement driver)
    {
        if (!driver.TryGetProperty("gap", out var gap) || gap.ValueKind != JsonValueKind.Number) return "-";
        var seconds = gap.GetDouble();
        return seconds >= 100000 ? $"+{seconds - 100000:F0} lap(s)" : $"+{seconds:F3}s";
    }
}
