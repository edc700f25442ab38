using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

public class LicensingTests
{
    [Fact]
    public async Task SavedTrialIsReadBackAfterRestart()
    {
        using var host = new TestHost();
        host.StartContainer();
        // An empty stored key yields a trial that is still unexpired after a restart.
        await host.Get<LicenseWriter>().SaveAsync(LicenseKey.Empty, CancellationToken.None);

        using var restarted = new TestHost(host.DataDir);
        restarted.StartContainer();
        var license = restarted.Get<LicenseResolver>().GetLicense();
        Assert.Equal(LicenseKind.Trial, license.License.Type);
        Assert.False(license.Status.IsExpired);
    }

    [Fact]
    public void KeysAreRefusedWithoutAnException()
    {
        using var host = new TestHost();
        host.StartContainer();
        var provider = host.Get<LicenseDataProvider>();

        // Bad keys and a null name both give null rather than throwing.
        Assert.Null(provider.GetValidatedKeyData("Acme", "23456-789AB-CDEFG-HJKLM-NPQRS"));
        Assert.Null(provider.GetValidatedKeyData(null, "23456"));
    }
}
