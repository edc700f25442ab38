using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

public class LicensingTests
{
    [Fact]
    public async Task TrialIsSavedAndReadBackAfterRestart()
    {
        using var host = new TestHost();
        host.StartContainer();
        Assert.Null(host.Get<LicenseResolver>().GetLicense());

        await host.Get<LicenseWriter>().SaveAsync(LicenseKey.Empty, CancellationToken.None);
        Assert.Equal(LicenseKind.Trial, host.Get<LicenseResolver>().GetLicense().SubscriptionProduct.Kind);

        using var restarted = new TestHost(host.DataDir);
        restarted.StartContainer();
        var license = restarted.Get<LicenseResolver>().GetLicense();
        Assert.Equal(LicenseKind.Trial, license.License.Type);
        Assert.False(license.Status.IsExpired);
    }

    [Fact]
    public void EveryKeyIsRefusedWithoutAnException()
    {
        using var host = new TestHost();
        host.StartContainer();
        var provider = host.Get<LicenseDataProvider>();

        foreach (var key in new[] { "", "not a key!", "23456-789AB-CDEFG-HJKLM-NPQRS", new string('Z', 300) })
            Assert.Null(provider.GetValidatedKeyData("Acme", key));
        Assert.Null(provider.GetValidatedKeyData(null, "23456"));
    }

    [Fact]
    public async Task SavedKeyThatIsRefusedGivesNoLicenseAfterRestartToo()
    {
        using var host = new TestHost();
        host.StartContainer();
        await host.Get<LicenseWriter>().SaveAsync(LicenseKey.Empty, CancellationToken.None);
        await host.Get<LicenseWriter>().SaveAsync(LicenseKey.Create("Acme", "23456-789AB"), CancellationToken.None);
        Assert.Null(host.Get<LicenseResolver>().GetLicense());

        using var restarted = new TestHost(host.DataDir);
        restarted.StartContainer();
        Assert.Null(restarted.Get<LicenseResolver>().GetLicense());
        Assert.Equal("Acme", restarted.Settings.GetSnapshot().Get<LicenseKey>("license").Name);
    }
}
