using System.Net;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Server.Tests;

public class ShellTests
{
    [Fact]
    public async Task StartServesAndStopWritesTheLog()
    {
        using var host = new TestHost();
        var controller = host.CreateController();

        // Start returns the base address the host listens on. A 404 for an unknown path shows the
        // server answered before Stop.
        var url = controller.Start(CancellationToken.None);
        using (var client = new HttpClient())
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(url + "/unknown")).StatusCode);
        controller.Stop("test");
        controller.Shutdown();

        // The log is read only after Shutdown, so the stop, profiler and shutdown lines checked
        // below must already be in the file.
        var log = File.ReadAllText(host.FileLoggerWriter.FilePath);
        Assert.Contains("Web host started: " + url, log);
        Assert.Contains("Stopping server (test)...", log);
        Assert.Contains("Profiler summary", log);
        Assert.Contains("Application stopped.", log);
        // After Shutdown nothing listens on the address, so a new client gets an exception rather
        // than any status code.
        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient().GetAsync(url));
    }

    [Fact]
    public void JsonConsoleOutputWritesInfoAndErrorLinesOnly()
    {
        var output = new JsonSerializedConsoleWriterOutput();
        var console = new StringWriter();
        // Console.Out is process-wide, so it is restored in finally to keep a failing write from
        // leaving later tests redirected.
        var previous = Console.Out;
        Console.SetOut(console);
        try
        {
            // A ContinueLine piece is held and joined with the next piece into one JSON line.
            // Warning entries produce no line at all.
            output.Write(ConsoleWriterEntryType.Info, "Listening on ", ConsoleLineEnding.ContinueLine);
            output.Write(ConsoleWriterEntryType.Info, "http://x", ConsoleLineEnding.EndOfLine);
            output.Write(ConsoleWriterEntryType.Warning, "left out", ConsoleLineEnding.EndOfLine);
            output.Write(ConsoleWriterEntryType.Error, "failed", ConsoleLineEnding.EndOfLine);
        }
        finally
        {
            Console.SetOut(previous);
        }

        Assert.Equal(new[] { "{\"Type\":\"Info\",\"Message\":\"Listening on http://x\"}", "{\"Type\":\"Error\",\"Message\":\"failed\"}" },
            console.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task SettingsLayerScopesOverDefaultsAndCommitsAreStoredAndTold()
    {
        using var host = new TestHost();
        var database = new DocumentDatabase(Path.Combine(host.DataDir, "settings.sqlite"));
        host.Settings.AttachSource(database);
        IGlobalAppSettingsSnapshot told = null;
        using var subscription = host.Settings.Subscribe(a => told = a);

        using (var updater = await host.Settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("authenticationType", "Windows");
            updater.Set("automaticCategoryAssignment.apiKey", "key");
            // Values set on an updater are not visible in snapshots until CommitAsync, so the
            // default still shows here.
            Assert.Equal("ManicTime", host.Settings.GetSnapshot().AuthenticationType());
            await updater.CommitAsync();
        }

        Assert.Equal("key", told.Get<string>("automaticCategoryAssignment.apiKey"));
        var snapshot = host.Settings.GetSnapshot();
        Assert.Equal("Windows", snapshot.AuthenticationType());
        // DataDir was never set through the updater, so it comes from the host defaults under the
        // committed global scope.
        Assert.Equal(host.DataDir, snapshot.DataDir());

        // A fresh instance built from defaults sees the committed key only if the commit reached
        // the database.
        var restarted = new GlobalAppSettings(GlobalAppSettings.LoadDefaults());
        restarted.AttachSource(database);
        Assert.Equal("key", restarted.GetSnapshot().Get<string>("automaticCategoryAssignment.apiKey"));
    }
}
