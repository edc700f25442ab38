using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Security;

namespace Server.Tests;

public class SettingsPagesTests
{
    private static async Task SetGlobalAsync(TestHost host, string key, object value)
    {
        using var updater = await host.Settings.GetUpdaterForGlobalScopeAsync();
        updater.Set(key, value);
        await updater.CommitAsync();
    }

    /// <summary>
    /// Always sends the bearer token; a form body goes as urlencoded. The response is returned so
    /// headers can be read.
    /// </summary>
    private static async Task<(HttpStatusCode Status, string Body, HttpResponseMessage Response)> CallAsync(string url, string token, HttpMethod method = null, string form = null)
    {
        using var client = new HttpClient();
        var request = new HttpRequestMessage(method ?? HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (form != null)
            request.Content = new StringContent(form, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
        var response = await client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync(), response);
    }

    [Fact]
    public async Task ScreenshotSettingsAreShownSavedAndTurnedOff()
    {
        using var host = new TestHost();
        host.StartContainer();
        await host.AddUserAsync("admin", "pw", Operation.EditScreenshots);
        await host.AddUserAsync("user", "pw");

        await host.RunServerAsync(async url =>
        {
            var page = url + "/ui-api/screenshotsSettings";
            // Before anything is saved: disabled, with dir and keepDays null.
            Assert.Equal(JObject.Parse("{\"enabled\":false,\"dir\":null,\"keepDays\":null}"), JObject.Parse((await CallAsync(page, "token-admin")).Body));
            await CallAsync(page, "token-admin", HttpMethod.Post, "screenshotsEnabled=true&path=/srv/shots&isPathDefault=false&daysLimitValue=30");
            Assert.Equal(JObject.Parse("{\"enabled\":true,\"dir\":\"/srv/shots\",\"keepDays\":30}"), JObject.Parse((await CallAsync(page, "token-admin")).Body));
            // Turning screenshots off keeps the stored path and day limit.
            await CallAsync(page, "token-admin", HttpMethod.Post, "screenshotsEnabled=false");
            Assert.Equal(JObject.Parse("{\"enabled\":false,\"dir\":\"/srv/shots\",\"keepDays\":30}"), JObject.Parse((await CallAsync(page, "token-admin")).Body));
            Assert.Equal(HttpStatusCode.Forbidden, (await CallAsync(page, "token-user")).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await CallAsync(page, "token-user", HttpMethod.Post, "screenshotsEnabled=true")).Status);

            // With OpenIdConnect set, the page shows disabled and nulls, and the post shows no
            // effect.
            await SetGlobalAsync(host, "authenticationType", "OpenIdConnect");
            await CallAsync(page, "token-admin", HttpMethod.Post, "screenshotsEnabled=true&path=/other&isPathDefault=false");
            Assert.Equal(JObject.Parse("{\"enabled\":false,\"dir\":null,\"keepDays\":null}"), JObject.Parse((await CallAsync(page, "token-admin")).Body));
        });
    }

    [Fact]
    public async Task SetupShowsDownloadsAndChecksClientUsers()
    {
        using var host = new TestHost();
        host.StartContainer();
        await host.AddUserAsync("admin", "pw", Operation.ReadServerSetup);
        await host.AddUserAsync("user", "pw");
        var locked = await host.AddUserAsync("locked", "pw");
        await host.Get<Oblatix.ManicTime.Shared.Users.IUserDatabase>().SaveAsync(locked.Lock("x"), CancellationToken.None);
        // The client password is stored encrypted with TripleDesKeyring.
        await SetGlobalAsync(host, "deployment", new DeploymentFileDto { Server = new ClientSettingsServerDto { Password = TripleDesKeyring.EncryptString("client") } });

        await host.RunServerAsync(async url =>
        {
            var page = url + "/ui-api/setup";
            var shown = JObject.Parse((await CallAsync(page, "token-admin")).Body);
            // The page shows the password as null, while the downloaded file carries one.
            Assert.Equal(JTokenType.Null, shown["server"]!["password"]!.Type);

            var (_, body, response) = await CallAsync(page, "token-admin", HttpMethod.Post);
            // POST returns the file as an attachment, with _override "forbid" and the server url
            // equal to the host's url.
            Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition!.ToString());
            var file = JObject.Parse(body);
            Assert.Equal("forbid", (string)file["_override"]);
            Assert.Equal(url, (string)file["server"]!["url"]);
            Assert.NotNull(file["server"]!["password"]);
            Assert.Equal(HttpStatusCode.Forbidden, (await CallAsync(page, "token-user", HttpMethod.Post)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await CallAsync(page + "/checkUser?clientUsername=admin", "token-user")).Status);

            async Task<string> Check(string name) => (string)JToken.Parse((await CallAsync(page + "/checkUser?clientUsername=" + Uri.EscapeDataString(name), "token-admin")).Body);
            // An empty or unknown name is Invalid; a locked user is reported as Locked, not as a
            // match.
            Assert.Equal("Invalid", await Check(""));
            Assert.Equal("Invalid", await Check("nobody"));
            Assert.Equal("MatchesUser", await Check("admin"));
            Assert.Equal("Locked", await Check("locked"));

            // Under Windows authentication every name here comes back Invalid, and the failed
            // lookup is logged.
            await SetGlobalAsync(host, "authenticationType", "Windows");
            Assert.Equal("Invalid", await Check("admin"));
            Assert.Equal("Invalid", await Check(@"DOMAIN\admin"));
        });
        Assert.Contains("Error checking Windows user", File.ReadAllText(host.FileLoggerWriter.FilePath));
    }

    [Fact]
    public async Task WebCatKeyComesFromTheSettingsOrFromTheLicenseAndDayViews()
    {
        using var host = new TestHost();
        host.StartContainer();
        var hashed = host.Get<IWebCatApiKeyProvider>();
        // The default provider is the hashed one; it gives null without a license and still null
        // with only a trial.
        Assert.IsType<HashedWebCatApiKeyProvider>(hashed);
        Assert.Null(await hashed.GetApiKeyAsync());
        await host.Get<LicenseWriter>().SaveAsync(LicenseKey.Empty, CancellationToken.None);
        Assert.Null(await hashed.GetApiKeyAsync());

        using (var withDayView = new TestHost())
        {
            withDayView.StartContainer();
            await withDayView.Get<LicenseWriter>().SaveAsync(LicenseKey.Empty, CancellationToken.None);
            await withDayView.Get<DocumentDatabase>().SaveAsync("Personal/DayView/2026-12-01", new { }, CancellationToken.None);
            var key = await withDayView.Get<IWebCatApiKeyProvider>().GetApiKeyAsync();
            // With a license and a day view document, the key is base64 of today's UTC day number,
            // ".", then base64 of its HMAC-SHA256: 4 bytes give 8 characters, the 32-byte hash 44.
            var day = BitConverter.GetBytes(DateOnly.FromDateTime(DateTime.UtcNow).DayNumber);
            var hmac = new System.Security.Cryptography.HMACSHA256("MTUI"u8.ToArray()).ComputeHash(day);
            Assert.Equal(Convert.ToBase64String(day) + "." + Convert.ToBase64String(hmac), key);
        }

        // With multitenancy on, the cloud provider reads the setting on every call, so a changed
        // key is seen at once and each change is logged once.
        await SetGlobalAsync(host, "multitenancyEnabled", true);
        await SetGlobalAsync(host, "automaticCategoryAssignment.apiKey", "first");
        var cloud = host.Get<CloudWebCatApiKeyProvider>();
        Assert.Equal("first", await cloud.GetApiKeyAsync());
        await SetGlobalAsync(host, "automaticCategoryAssignment.apiKey", "second");
        Assert.Equal("second", await cloud.GetApiKeyAsync());
        Assert.Equal(2, File.ReadAllLines(host.FileLoggerWriter.FilePath).Count(a => a.Contains("WebCat API key has been set")));
    }
}
