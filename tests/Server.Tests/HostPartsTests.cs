using System.Net;
using System.Net.Http.Headers;
using Autofac;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

public class HostPartsTests
{
    private static IDataProtector Protector(TestHost host)
    {
        var services = new ServiceCollection();
        services.AddContainerKeyRepository(host.Get<IContainer>());
        return services.BuildServiceProvider().GetRequiredService<IDataProtectionProvider>().CreateProtector("test");
    }

    [Fact]
    public void DataProtectionKeysAreKeptEncryptedAndReadBackAfterARestart()
    {
        using var host = new TestHost();
        host.StartContainer();
        var protectedValue = Protector(host).Protect("value");
        var keyFile = Assert.Single(Directory.GetFiles(Path.Combine(host.DataDir, "DataProtection")));
        // The key file on disk must not hold the key XML as plain text.
        Assert.DoesNotContain("<key", File.ReadAllText(keyFile));
        // While another handle holds the file exclusively, the repository returns no elements
        // instead of throwing, and the file is kept.
        using (new FileStream(keyFile, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Empty(host.Get<DataProtectionKeyRepository>().GetAllElements());
        Assert.True(File.Exists(keyFile));
        // An unreadable keyring file is deleted at the next start and logged as "Unable to read".
        var garbage = Path.Combine(host.DataDir, "DataProtection", "garbage.keyring.bin");
        File.WriteAllBytes(garbage, new byte[] { 1, 2, 3 });

        using var restarted = new TestHost(host.DataDir);
        restarted.StartContainer();
        // A restart on the same DataDir reads the stored key back, so a value protected earlier
        // still unprotects.
        Assert.Equal("value", Protector(restarted).Unprotect(protectedValue));
        Assert.False(File.Exists(garbage));
        Assert.Contains("Unable to read", File.ReadAllText(restarted.FileLoggerWriter.FilePath));
    }

    private class Next : ITelemetryProcessor
    {
        public List<ITelemetry> Items { get; } = new();
        public void Process(ITelemetry item) => Items.Add(item);
    }

    [Fact]
    public void SamplingProcessorKeepsExcludedTelemetryWholeAndPassesAllOn()
    {
        var next = new Next();
        var processor = new ExtendedSamplingTelemetryProcessor(next, new[] { "Oblatix" }, SeverityLevel.Warning);
        var error = new TraceTelemetry("e", SeverityLevel.Error);
        var info = new TraceTelemetry("i", SeverityLevel.Information);
        var category = new TraceTelemetry("c", SeverityLevel.Information);
        // The category check ignores case: "oblatix" still matches the "Oblatix" prefix.
        category.Properties["CategoryName"] = "oblatix.ManicTime.Server";
        var request = new RequestTelemetry();

        foreach (var item in new ITelemetry[] { error, info, category, request })
            processor.Process(item);

        // Every item is passed on. Items at Warning or above, or from a listed category, get
        // SamplingPercentage 100; the rest keep null.
        Assert.Equal(4, next.Items.Count);
        Assert.Equal(100, ((ISupportSampling)error).SamplingPercentage);
        Assert.Equal(100, ((ISupportSampling)category).SamplingPercentage);
        Assert.Null(((ISupportSampling)info).SamplingPercentage);
        Assert.Null(((ISupportSampling)request).SamplingPercentage);
    }

    [Fact]
    public async Task SamplingIsLoggedWhenSetAndUiRequestsNeedASignedInCaller()
    {
        using var host = new TestHost();
        host.StartContainer();
        await host.AddUserAsync("ann", "pw");
        await host.RunServerAsync(async url =>
        {
            using var client = new HttpClient();
            // Without a token a UI request gets 401; with a valid one an unknown path gets 404.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync(url + "/ui-api/requests/anything", null)).StatusCode);
            var request = new HttpRequestMessage(HttpMethod.Post, url + "/ui-api/requests/anything");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "token-ann");
            Assert.Equal(HttpStatusCode.NotFound, (await client.SendAsync(request)).StatusCode);
        });
        // Nothing about sampling is logged while no sampling is set.
        Assert.DoesNotContain("Sampling enabled:", File.ReadAllText(host.FileLoggerWriter.FilePath));

        using (var updater = await host.Settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("appInsights.sampling", new AppInsightsSamplingSettings { Percentage = 25 });
            await updater.CommitAsync();
        }
        using var restarted = new TestHost(host.DataDir);
        // Starting a controller on the same DataDir logs the stored sampling settings; 25 is
        // written as 25.0.
        var restartedController = restarted.CreateController();
        restartedController.Start(CancellationToken.None);
        restartedController.Stop("test");
        Assert.Contains("Sampling enabled: {\"Percentage\":25.0", File.ReadAllText(restarted.FileLoggerWriter.FilePath));
    }
}
