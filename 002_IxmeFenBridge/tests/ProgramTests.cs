/*
 * Runs the built bridge as a child process whose HOME is a fresh temp folder. Each test feeds its
 * console input, then checks its output, exit code and the config file left under .config/IxmeFen.
 * Dispose deletes the folder.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

namespace IxmeFen.Bridge.Tests;

/// <summary>
/// B1, B2, B3, B5 and B9 through the built bridge, run as a process with its own HOME.
/// </summary>
public sealed class ProgramTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory().FullName;
    private string ConfigPath => Path.Combine(_home, ".config", "IxmeFen", "config.json");

    public ProgramTests() => Directory.CreateDirectory(Path.Combine(_home, ".config"));

    public void Dispose() => Directory.Delete(_home, true);

    [Fact]
    public void A_short_token_exits_with_1_and_saves_nothing()
    {
        // Stdin holds only this line and then closes. A token this short is refused with exit code
        // 1.
        var (code, output) = Run("--no-update-check", "short\n");

        Assert.Equal(1, code);
        Assert.Contains("Paste your bridge token here", output);
        Assert.Contains("No valid token entered", output);
        Assert.False(File.Exists(ConfigPath));
    }

    [Fact]
    public void Change_account_clears_the_saved_token_and_asks_again()
    {
        WriteConfig("""{"token":"saved-token-123"}""");

        // --change-account empties the stored token before prompting. The blank answer then fails,
        // leaving "" in the file.
        var (code, output) = Run("--no-update-check --change-account", "\n");

        Assert.Equal(1, code);
        Assert.Contains("Paste your bridge token here", output);
        Assert.Equal("", Saved().GetProperty("token").GetString());
    }

    [Fact]
    public void A_valid_token_is_saved_over_a_malformed_file_then_onboarding_runs_until_SIGINT()
    {
        WriteConfig("{ not json");
        // A random port in 20000–24999 makes a clash with another run's UDP port less likely.
        int port = 20000 + Random.Shared.Next(5000);
        using var bridge = Start($"--no-update-check --port {port} --endpoint http://127.0.0.1:9");
        var output = new StringBuilder();
        // The bridge keeps running, so output is collected asynchronously into a locked builder
        // that the polling loop reads through Read.
        bridge.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        bridge.BeginOutputReadLine();
        bridge.StandardInput.WriteLine("valid-token-123");

        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!Read(output).Contains($"Listening for F1 UDP telemetry on 0.0.0.0:{port}") && DateTime.UtcNow < deadline)
            Thread.Sleep(100);
        // SIGINT goes through kill so the bridge's own shutdown runs, which must print "Stopped."
        // and exit with 0.
        Process.Start("kill", $"-INT {bridge.Id}")!.WaitForExit();
        bool stopped = bridge.WaitForExit(15000);
        if (!stopped) bridge.Kill();
        Assert.True(stopped, "the bridge did not stop on SIGINT");
        // The untimed wait also waits for the asynchronous output handlers to finish, so the text
        // read next is complete.
        bridge.WaitForExit();

        var text = Read(output);
        Assert.Equal(0, bridge.ExitCode);
        Assert.Contains("UDP IP Address (console)", text);
        Assert.Contains($"UDP Port ............... {port}", text);
        Assert.Contains("Stopped.", text);
        var saved = Saved();
        Assert.Equal("valid-token-123", saved.GetProperty("token").GetString());
        // Even with --no-update-check on the command line, the saved file gains publishHz 5 and
        // checkForUpdates true next to the token.
        Assert.Equal(5, saved.GetProperty("publishHz").GetInt32());
        Assert.True(saved.GetProperty("checkForUpdates").GetBoolean());
    }

    private void WriteConfig(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, text);
    }

    private JsonElement Saved() => JsonDocument.Parse(File.ReadAllText(ConfigPath)).RootElement;

    private static string Read(StringBuilder output) { lock (output) return output.ToString(); }

    private (int, string) Run(string arguments, string input)
    {
        using var bridge = Start(arguments);
        bridge.StandardInput.Write(input);
        bridge.StandardInput.Close();
        // Reading starts before the wait, so a full stdout pipe cannot stall the child while the
        // test waits for it to exit.
        var output = bridge.StandardOutput.ReadToEndAsync();
        if (!bridge.WaitForExit(20000)) bridge.Kill();
        bridge.WaitForExit();
        return (bridge.ExitCode, output.Result);
    }

    /// <summary>
    /// Starts the bridge with SIGINT at its default, even where the test runner was started with it
    /// ignored.
    /// </summary>
    private Process Start(string arguments)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "IxmeFen.Bridge.dll");
        var info = new ProcessStartInfo("env", $"--default-signal=INT dotnet {dll} {arguments}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        info.Environment["HOME"] = _home;
        // Without XDG_CONFIG_HOME, the config is expected under HOME/.config, which is where
        // ConfigPath looks.
        info.Environment.Remove("XDG_CONFIG_HOME");
        return Process.Start(info)!;
    }
}
