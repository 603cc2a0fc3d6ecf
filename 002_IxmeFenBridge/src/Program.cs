/*
 * Runs the console bridge that receives game UDP telemetry on this PC and forwards it to a relay
 * over a WebSocket. Main loads the JSON config from the roaming application-data folder, overlays
 * command-line values, may clear the saved token, runs an update check, and asks for a token when
 * none is saved. It then connects a UdpListener that feeds a Reducer, and a WsPublisher that pulls
 * the latest snapshot and a motion frame through two callbacks. A background watch loop builds
 * snapshots every 500 ms under a shared lock, announces the detected game and prints packet rates.
 * The process ends when the publisher's RunAsync returns.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using IxmeFen.Bridge.Cloud;
using IxmeFen.Bridge.Parsing;
using IxmeFen.Bridge.State;

namespace IxmeFen.Bridge;

public static class Program
{
    private static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxmeFen");
    private static readonly string ConfigPath = Path.Combine(ConfigDir, "config.json");
    /// <summary>
    /// _lastStat and _lastPackets hold the time and packet count of the previous status line; the
    /// watch loop uses them to compute a rate over each five-second window.
    /// </summary>
    private static DateTime _lastStat = DateTime.UtcNow;
    private static long _lastPackets;
    /// <summary>
    /// Text shown in every status line; the watch loop replaces it when the first packet is counted
    /// and whenever the layout format changes.
    /// </summary>
    private static string _detectedGame = "waiting for telemetry…";

    public static async Task<int> Main(string[] args)
    {
        // UTF-8 output lets the arrows, bullets and dashes in the onboarding text print as
        // written.
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Banner();

        var cfg = LoadConfig();
        // Command-line values override the loaded file but reach disk only if a later SaveConfig
        // runs, for example when the token is cleared or entered.
        ApplyArgs(args, cfg);

        // The --change-account flag is checked first; because || short-circuits, the three-second
        // key prompt is skipped when the flag is present.
        if (args.Contains("--change-account", StringComparer.OrdinalIgnoreCase) ||
            WantsAccountChange(cfg))
        {
            cfg.token = "";
            SaveConfig(cfg);
        }

        // The update check runs before the token prompt and swallows its own failures, so an
        // offline machine still starts.
        if (cfg.checkForUpdates && !args.Contains("--no-update-check", StringComparer.OrdinalIgnoreCase))
            await UpdateChecker.CheckAsync(cfg.updateManifestUrl);

        if (string.IsNullOrWhiteSpace(cfg.token))
        {
            Console.WriteLine("Welcome! Let's connect this PC to your live timing page.\n");
            Console.WriteLine("  1. Go to your Ixvalio Live Timing dashboard in the browser.");
            Console.WriteLine("  2. Copy your bridge token (shown after sign-up, or via 'Rotate token').\n");
            Console.Write("Paste your bridge token here: ");
            var t = Console.ReadLine()?.Trim() ?? "";
            // Anything shorter than 10 characters after trimming, including an empty line or end
            // of input, ends the run with exit code 1 and leaves the saved token empty.
            if (t.Length < 10)
            {
                Console.WriteLine("\nNo valid token entered. Run again when you have it.");
                return 1;
            }
            cfg.token = t;
            SaveConfig(cfg);
            Console.WriteLine($"\nSaved to {ConfigPath}\n");
        }

        Console.WriteLine("ONBOARDING — enable telemetry in your F1 game:");
        Console.WriteLine("  Options → Settings → Telemetry Settings");
        Console.WriteLine("   • UDP Telemetry .......... ON");
        Console.WriteLine("   • UDP IP Address (PC) .... 127.0.0.1");
        // Lists this PC's LAN IPv4 addresses so a console on the same network can be pointed at
        // one of them instead of loopback.
        var consoleIps = LocalIpv4Addresses();
        if (consoleIps.Count > 0)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine($"   • UDP IP Address (console) {string.Join("  or  ", consoleIps)}");
            Console.ResetColor();
            Console.WriteLine("     Use this PC address on PlayStation or Xbox; both devices must share a router.");
        }
        else
        {
            Console.WriteLine("   • UDP IP Address (console) unavailable — connect this PC to your home network");
        }
        Console.WriteLine($"   • UDP Port ............... {cfg.udpPort}");
        Console.WriteLine("   • UDP Send Rate .......... 60 Hz (or lower)");
        Console.WriteLine("   • UDP Format ............. leave as default (2020–25 + F1 26 Season Pack)\n");

        // The reducer starts from a fixed initial layout; the watch loop below reads
        // reducer.Layout.Format on each tick to notice when it changes.
        var reducer = new Reducer(new YearLayout(2023), 23);
        var listener = new UdpListener(cfg.udpPort, reducer);
        listener.OnNotice += Log;

        // The watch loop writes latest and the publisher's state callback reads it, with gate
        // serialising both; the motion callback also takes gate, so BuildMotionFrame never
        // overlaps BuildSnapshot.
        PublishState? latest = null;
        var gate = new object();
        // The publisher pulls data instead of being pushed: the state callback every 500 ms and
        // the motion callback every 100 ms, per the interval arguments. Until the first non-empty
        // snapshot, the state callback returns null.
        var uplink = new WsPublisher(
            BuildRelayUri(cfg.endpoint),
            cfg.token,
            () => { lock (gate) return latest; },
            () => { lock (gate) return reducer.BuildMotionFrame(); },
            stateIntervalMs: 500,
            motionIntervalMs: 100);
        uplink.OnNotice += Log;

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel stops Ctrl+C from killing the process, so cancellation flows through
        // the token and Main reaches its shutdown steps.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        var udpTask = Task.Run(async () =>
        {
            // A listener error is logged and ends only this task; the publisher keeps running.
            try { await listener.RunAsync(cts.Token); }
            catch (Exception ex) { Log("UDP error: " + ex.Message); }
        });

        var watchTask = Task.Run(async () =>
        {
            var announced = false;
            var lastFormat = -1;
            while (!cts.Token.IsCancellationRequested)
            {
                // Task.Delay throws when the token is cancelled, which is how this loop ends; that
                // exception surfaces at the WhenAll below.
                await Task.Delay(500, cts.Token);
                // The first tick after any packet has been counted announces the game once; later
                // ticks announce again only when the format differs from the last one announced.
                if (!announced && listener.PacketsSeen > 0)
                {
                    announced = true;
                    lastFormat = reducer.Layout.Format;
                    _detectedGame = $"{YearLayout.GameName(reducer.Layout.Format, reducer.GameYear)} detected " +
                                  $"(format {reducer.Layout.Format})";
                    Log(_detectedGame);
                }
                else if (announced && reducer.Layout.Format != lastFormat)
                {
                    lastFormat = reducer.Layout.Format;
                    _detectedGame = $"{YearLayout.GameName(reducer.Layout.Format, reducer.GameYear)} detected " +
                                  $"(format {reducer.Layout.Format})";
                    Log(_detectedGame);
                }
                lock (gate)
                {
                    var snap = reducer.BuildSnapshot();
                    // Empty snapshots are dropped, so the relay keeps receiving the last snapshot
                    // that had drivers rather than an empty field.
                    if (snap.Drivers.Count > 0) latest = snap;
                }

                if ((DateTime.UtcNow - _lastStat).TotalSeconds >= 5)
                {
                    // Exchange stores the current count and returns the previous one, so the
                    // difference is the number of packets since the last status line. Example:
                    // counts of 1200 then 1700 give 500 packets, printed as 100 pkt/s, because the
                    // divisor is always 5 even if the window ran slightly longer.
                    var pkts = listener.PacketsSeen - Interlocked.Exchange(ref _lastPackets, listener.PacketsSeen);
                    _lastStat = DateTime.UtcNow;
                    StatusLine(pkts / 5.0);
                }
            }
        });

        // The publisher sets the lifetime: once it returns, normally after Ctrl+C cancels the
        // token, the other two tasks are cancelled and awaited.
        await uplink.RunAsync(cts.Token);
        await cts.CancelAsync();
        // The empty catch absorbs the cancellation exception from the watch loop's Task.Delay, so
        // shutdown still logs and returns 0.
        try { await Task.WhenAll(udpTask, watchTask); } catch { }
        Log("Stopped.");
        return 0;
    }

    private static Uri BuildRelayUri(string endpoint)
    {
        var e = endpoint.TrimEnd('/');
        // The check is case-sensitive and looks only at the leading letters, so any endpoint that
        // already starts with "http" keeps its scheme.
        if (!e.StartsWith("http")) e = "https://" + e;
        // Only the leading "http" of the scheme becomes "ws"; the host and path stay as given.
        var ws = "ws" + e["http".Length..];
        return new Uri(ws + "/ws/publish");
    }

    private static void Banner()
    {
        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.WriteLine("  ── ZalvaLix ───────────────────────");
        Console.ResetColor();
        Console.WriteLine("  F1 2020 → F1 25 + F1 26 Season Pack → your timing page\n");
    }

    private static void Log(string msg) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {msg}");

    private static void StatusLine(double pktPerSec)
    {
        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.WriteLine($"           {_detectedGame} · {pktPerSec:F0} pkt/s");
        Console.ResetColor();
    }

    /// <summary>
    /// Property names are lowercase to match the JSON keys; the default System.Text.Json reader
    /// matches names case-sensitively, so keys in config.json must be spelled the same way.
    /// </summary>
    private sealed class Config
    {
        public string endpoint { get; set; } = "https://api.livetiming.example";
        public string token { get; set; } = "";
        public int udpPort { get; set; } = 20777;
        public int publishHz { get; set; } = 5;
        public bool checkForUpdates { get; set; } = true;
        public string updateManifestUrl { get; set; } =
            "https://updates.livetiming.example/downloads/bridge-beta.json";
    }

    /// <summary>
    /// Returns defaults when the file is missing, unreadable or malformed, or holds the JSON
    /// literal null; the directory is created even when nothing is read.
    /// </summary>
    private static Config LoadConfig()
    {
        try
        {
            Directory.CreateDirectory(ConfigDir);
            if (File.Exists(ConfigPath))
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath)) ?? new Config();
        }
        catch { }
        return new Config();
    }

    /// <summary>
    /// Unlike LoadConfig, I/O errors here are not caught and reach the caller.
    /// </summary>
    private static void SaveConfig(Config cfg)
    {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Scans flag/value pairs. The loop stops one short of the end, so a flag given as the last
    /// argument is ignored. Unknown words are skipped, and a non-numeric --port or --hz value
    /// leaves the earlier value in place.
    /// </summary>
    private static void ApplyArgs(string[] args, Config cfg)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            switch (args[i])
            {
                case "--token": cfg.token = args[i + 1]; break;
                case "--endpoint": cfg.endpoint = args[i + 1]; break;
                case "--port": if (int.TryParse(args[i + 1], out var p)) cfg.udpPort = p; break;
                case "--hz": if (int.TryParse(args[i + 1], out var h)) cfg.publishHz = h; break;
            }
        }
    }

    /// <summary>
    /// Offers a three-second window to press C, only when a token is saved and input comes from an
    /// interactive console. It polls every 50 ms, and the first key of any kind ends the wait,
    /// returning true only for C. Console errors fall through to the "continuing" path.
    /// </summary>
    private static bool WantsAccountChange(Config cfg)
    {
        if (string.IsNullOrWhiteSpace(cfg.token) || Console.IsInputRedirected) return false;
        Console.Write("  Connected account saved. Press C within 3 seconds to change account … ");
        var deadline = DateTime.UtcNow.AddSeconds(3);
        try
        {
            while (DateTime.UtcNow < deadline)
            {
                if (Console.KeyAvailable)
                {
                    var key = Console.ReadKey(intercept: true);
                    Console.WriteLine();
                    return key.Key == ConsoleKey.C;
                }
                Thread.Sleep(50);
            }
        }
        catch { }
        Console.WriteLine("continuing");
        return false;
    }

    /// <summary>
    /// Collects IPv4 addresses of interfaces that are up and are not loopback or tunnel adapters,
    /// drops 169.254.x.x link-local addresses, removes duplicates and sorts the rest as strings.
    /// Any failure yields an empty list, which Main reports as no address available.
    /// </summary>
    private static List<string> LocalIpv4Addresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                           n.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork &&
                            !IPAddress.IsLoopback(a.Address) &&
                            !a.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(a => a.Address.ToString())
                .Distinct()
                .OrderBy(a => a)
                .ToList();
        }
        catch { return new List<string>(); }
    }
}
