/*
 * Starts a process named QualaViaBridge, then the built desktop app under Mono on a private Xvfb
 * display. It checks that the app stops that process within 20 seconds and that a window titled
 * QualaVia appears within 30. The finally block kills everything it started and deletes the temp
 * folder.
 */
using System.Diagnostics;
using Xunit;

namespace Ixvalio.LiveTiming.Desktop.Tests;

/// <summary>
/// D1 through the built QualaVia.exe, run under Mono on its own Xvfb display.
/// </summary>
public sealed class StartTests
{
    [Fact]
    public void Start_stops_an_older_bridge_process_and_opens_the_QualaVia_window()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var olderBridge = Path.Combine(folder, "QualaViaBridge");
        // A copy of sleep runs for 300 seconds under the name QualaViaBridge unless something
        // stops it.
        File.Copy("/bin/sleep", olderBridge);
        using var older = Process.Start(olderBridge, "300");
        using var xvfb = Start("Xvfb", "-displayfd 1 -screen 0 1024x768x24");
        // With -displayfd 1, Xvfb prints the display number it picked on stdout, so no fixed
        // display number is needed.
        var display = ":" + xvfb.StandardOutput.ReadLine();
        // The test assembly runs from bin/<configuration>/<framework>/, so the parent folder name,
        // such as Debug, selects the matching app build under src/bin.
        var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
        var exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            $"../../../../src/bin/{configuration}/net48/QualaVia.exe"));
        using var desktop = Start("mono", exe, display);
        try
        {
            Assert.True(older.WaitForExit(20000), "the older QualaViaBridge process is still running");
            var deadline = DateTime.UtcNow.AddSeconds(30);
            string tree;
            do
            {
                Thread.Sleep(500);
                using var xwininfo = Start("xwininfo", "-root -tree", display);
                tree = xwininfo.StandardOutput.ReadToEnd();
            } while (!tree.Contains("\"QualaVia\"") && DateTime.UtcNow < deadline);
            Assert.Contains("\"QualaVia\"", tree);
        }
        finally
        {
            if (!older.HasExited) older.Kill();
            desktop.Kill();
            xvfb.Kill();
            Directory.Delete(folder, true);
        }
    }

    private static Process Start(string file, string arguments, string? display = null)
    {
        // Mono's output is not redirected, so the app cannot block on a pipe the test never reads.
        var info = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = file != "mono" };
        if (display is not null) info.Environment["DISPLAY"] = display;
        return Process.Start(info)!;
    }
}
