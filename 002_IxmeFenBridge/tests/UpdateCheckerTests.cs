/*
 * Runs UpdateChecker.CheckAsync against an HttpListener on a free loopback port that answers one
 * request with the given manifest text, while console output is captured and input is replaced by
 * an empty reader. A newer v-prefixed prerelease must print the update line, notes, hash and
 * download prompt. An older version, a non-numeric version or a non-JSON body must print nothing
 * at all.
 */
using System.Net;
using System.Text;
using Xunit;

namespace IxmeFen.Bridge.Tests;

/// <summary>
/// B4 and the version rules, against a manifest served on loopback. The bridge is version 1.0.0.
/// </summary>
public sealed class UpdateCheckerTests
{
    [Fact]
    public async Task A_newer_v_prefixed_prerelease_prints_the_update_its_notes_and_hash()
    {
        var output = await CheckAgainst(
            """{"version":"v9.1.0-beta.2","releasePageUrl":"https://updates.test/r","sha256":"ab12","notes":"Faster sync"}""");

        Assert.Contains("Update available: 1.0.0 → v9.1.0-beta.2", output);
        Assert.Contains("Faster sync", output);
        Assert.Contains("SHA-256: ab12", output);
        Assert.Contains("Open the Ixvalio download page? [y/N]", output);
    }

    [Theory]
    [InlineData("""{"version":"0.9.5"}""")]
    [InlineData("""{"version":"latest"}""")]
    [InlineData("<html>not a manifest</html>")]
    public async Task An_older_unparseable_or_unreadable_version_prints_nothing(string manifest)
    {
        Assert.Equal("", await CheckAgainst(manifest));
    }

    private static async Task<string> CheckAgainst(string manifest)
    {
        int port = WsPublisherTests.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var serving = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(manifest);
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        var output = new StringWriter();
        // The real console streams are saved and restored in finally, so a failing check does not
        // leave later tests writing into this StringWriter.
        var (stdout, stdin) = (Console.Out, Console.In);
        Console.SetOut(output);
        // An empty reader makes any prompt read end of input at once instead of waiting on the
        // real console.
        Console.SetIn(new StringReader(""));
        try { await UpdateChecker.CheckAsync($"http://127.0.0.1:{port}/downloads/bridge-beta.json"); }
        finally { Console.SetOut(stdout); Console.SetIn(stdin); }
        // The serving task waits for exactly one request, so this await also requires the checker
        // to fetch the manifest even in the cases that print nothing.
        await serving;
        return output.ToString();
    }
}
