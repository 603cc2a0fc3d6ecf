/*
 * Compares the running build's version with a remote JSON manifest. When the manifest is newer, it
 * prints the notes and checksum and offers to open an HTTPS page in the default browser. Every
 * failure, including timeouts and bad JSON, is swallowed so startup continues.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace IxmeFen.Bridge;

/// <summary>
/// Controlled bridge update checks. The application never downloads or replaces its own executable.
/// </summary>
internal static class UpdateChecker
{
    private sealed class ReleaseManifest
    {
        public string version { get; set; } = "";
        public string downloadUrl { get; set; } = "";
        public string releasePageUrl { get; set; } = "";
        public string sha256 { get; set; } = "";
        public string notes { get; set; } = "";
    }

    public static async Task CheckAsync(string manifestUrl)
    {
        try
        {
            var current = CurrentVersion();
            // A four-second timeout bounds how long startup can wait for the manifest.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalvaLix/" + current);
            var manifest = JsonSerializer.Deserialize<ReleaseManifest>(await http.GetStringAsync(manifestUrl));
            if (manifest == null || !IsNewer(manifest.version, current)) return;

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine($"  Update available: {current} → {manifest.version}");
            Console.ResetColor();
            if (!string.IsNullOrWhiteSpace(manifest.notes)) Console.WriteLine("  " + manifest.notes);
            if (!string.IsNullOrWhiteSpace(manifest.sha256)) Console.WriteLine("  SHA-256: " + manifest.sha256);
            // The release page is preferred over the download link. The browser opens only for an
            // absolute https URI, and only after the user types y.
            var target = string.IsNullOrWhiteSpace(manifest.releasePageUrl) ? manifest.downloadUrl : manifest.releasePageUrl;
            if (string.IsNullOrWhiteSpace(target) ||
                !Uri.TryCreate(target, UriKind.Absolute, out var targetUri) ||
                targetUri.Scheme != Uri.UriSchemeHttps) return;
            Console.Write("  Open the Ixvalio download page? [y/N] ");
            if (string.Equals(Console.ReadLine()?.Trim(), "y", StringComparison.OrdinalIgnoreCase))
                Process.Start(new ProcessStartInfo(targetUri.AbsoluteUri) { UseShellExecute = true });
            Console.WriteLine();
        }
        catch
        {
            // Network failures or an offline relay must never interrupt telemetry forwarding.
        }
    }

    private static string CurrentVersion()
    {
        var informational = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Build metadata after '+' is dropped, so "2.1.0+abc" compares as "2.1.0".
        return (informational ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0")
            .Split('+')[0];
    }

    /// <summary>
    /// Strips a leading v and any '-suffix', then compares numerically, so "v1.10-beta" becomes
    /// 1.10, which beats 1.9. Text that still fails to parse counts as 0.0.0, so a garbled manifest
    /// version is never treated as newer.
    /// </summary>
    private static bool IsNewer(string candidate, string current)
    {
        Version Parse(string value)
        {
            var normalized = value.TrimStart('v', 'V').Split('-')[0];
            return Version.TryParse(normalized, out var parsed) ? parsed : new Version(0, 0, 0);
        }
        return Parse(candidate) > Parse(current);
    }
}
