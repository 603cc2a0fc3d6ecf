// STAND-IN: this is not the F1 game, which can't be had here. It sends what the game sends over UDP
// for a short simulated race, in the game's published F1 25 format (packet format 2025), so the
// bridge's own intake and snapshot code can run on it. It shares no code with the bridge.
using System.Net;
using System.Net.Sockets;

namespace IxmeFen.Stubs.F1Game;

/// <summary>
/// Runs a race of <c>--cars</c> cars over <c>--laps</c> laps and sends its telemetry to
/// 127.0.0.1:<c>--port</c> about 20 times a second, stopping after the chequered flag.
/// </summary>
public static class Program
{
    private const double TickSeconds = 0.05;

    public static async Task<int> Main(string[] args)
    {
        int port = IntArg(args, "--port", 20777);
        int cars = Math.Clamp(IntArg(args, "--cars", 4), 1, Race.MaxCars);
        int laps = Math.Clamp(IntArg(args, "--laps", 3), 1, 50);
        var race = new Race(cars, laps);
        var packets = new PacketWriter(race, (ulong)Random.Shared.NextInt64(1, long.MaxValue));
        using var udp = new UdpClient();
        var target = new IPEndPoint(IPAddress.Loopback, port);
        Console.WriteLine($"Sending F1 25 telemetry to {target}: {cars} cars, {laps} laps");

        async Task Send(byte[] packet) => await udp.SendAsync(packet, target);
        async Task SendEvent(string code, byte a = 0, byte b = 0)
        {
            Console.WriteLine($"[{race.Time,6:F1}s] {code}{(code == "OVTK" ? $": {race.Cars[a].Name} passes {race.Cars[b].Name}" : "")}");
            await Send(packets.Event(code, a, b));
        }

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(TickSeconds));
        for (long tick = 0; ; tick++)
        {
            if (tick % 20 == 0)
            {
                await Send(packets.Session());
                await Send(packets.Participants());
                await Send(packets.CarStatus());
            }
            if (tick == 0) await SendEvent("SSTA");
            foreach (var (overtaker, overtaken) in race.Step(TickSeconds))
                await SendEvent("OVTK", (byte)overtaker, (byte)overtaken);
            await Send(packets.Motion());
            await Send(packets.LapData());
            await Send(packets.CarTelemetry());
            if (race.Finished)
            {
                await SendEvent("CHQF");
                Console.WriteLine($"{race.Leader.Name} wins after {laps} laps; stopping.");
                return 0;
            }
            await timer.WaitForNextTickAsync();
        }
    }

    private static int IntArg(string[] args, string name, int fallback)
    {
        int i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var value) ? value : fallback;
    }
}
