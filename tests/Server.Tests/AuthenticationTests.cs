using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Server.Tests;

public class AuthenticationTests
{
    /// <summary>
    /// Returns status and raw body without checking success, so error answers can be asserted too.
    /// </summary>
    private static async Task<(HttpStatusCode Status, string Body)> PostTokenAsync(HttpClient client, string url, params (string, string)[] form)
    {
        var response = await client.PostAsync(url + "/api/token", new FormUrlEncodedContent(form.Select(a => new KeyValuePair<string, string>(a.Item1, a.Item2))));
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    private static async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpClient client, HttpMethod method, string url, string token, string json = null)
    {
        var request = new HttpRequestMessage(method, url);
        if (token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json != null)
            request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        var response = await client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SignedInManagerSavesTheTrialAndChecksKeysOnTheLicensePage()
    {
        using var host = new TestHost();
        host.StartContainer();
        await host.AddUserAsync("alice", "secret", Operation.ManageUsers);
        await host.RunServerAsync(async url =>
        {
            using var client = new HttpClient();
            // The user was added as "alice", so a success here shows the username is matched
            // without regard to case.
            var (status, body) = await PostTokenAsync(client, url, ("grant_type", "password"), ("username", "Alice"), ("password", "secret"));
            Assert.Equal(HttpStatusCode.OK, status);
            var token = (string)JObject.Parse(body)["token"];
            // The expected token is "token-" plus the username; the other tests send tokens of
            // this form directly.
            Assert.Equal("token-alice", token);

            // No license has been saved yet, so the license page answers 204.
            Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(client, HttpMethod.Get, url + "/ui-api/license", token)).Status);
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(client, HttpMethod.Post, url + "/ui-api/license", token, "{\"licenseType\":\"trial\"}")).Status);
            Assert.Equal("trial", (string)JObject.Parse((await SendAsync(client, HttpMethod.Get, url + "/ui-api/license", token)).Body)["licenseType"]);

            // The check reports "Invalid" for this key, and saving it anyway leaves no license:
            // the page answers 204 again.
            var check = await SendAsync(client, HttpMethod.Get, url + "/ui-api/license/check?licenseName=Acme&licenseKey=23456-789AB", token);
            Assert.Equal("Invalid", (string)JObject.Parse(check.Body)["errorMessage"]);

            await SendAsync(client, HttpMethod.Post, url + "/ui-api/license", token, "{\"licenseType\":\"license\",\"licenseName\":\"Acme\",\"licenseKey\":\"23456-789AB\"}");
            Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(client, HttpMethod.Get, url + "/ui-api/license", token)).Status);
        });
    }

    [Fact]
    public async Task RefusedSignInsAndCallsGetTheirErrorAnswers()
    {
        using var host = new TestHost();
        host.StartContainer();
        await host.AddUserAsync("alice", "secret", Operation.ManageUsers);
        await host.AddUserAsync("bob", "secret");
        var locked = await host.AddUserAsync("carol", "secret");
        await host.Get<Oblatix.ManicTime.Shared.Users.IUserDatabase>().SaveAsync(locked.Lock("x"), CancellationToken.None);
        await host.Get<LicenseWriter>().SaveAsync(LicenseKey.Empty, CancellationToken.None);
        await host.RunServerAsync(async url =>
        {
            using var client = new HttpClient();
            // A wrong password, an unknown user and a locked user all get the same invalid_grant
            // answer.
            foreach (var (username, password) in new[] { ("alice", "wrong"), ("nobody", "secret"), ("carol", "secret") })
                Assert.Equal((HttpStatusCode.BadRequest, "invalid_grant"), await ErrorOf(PostTokenAsync(client, url, ("grant_type", "password"), ("username", username), ("password", password))));
            // An empty password is a malformed request, not a failed sign-in.
            Assert.Equal((HttpStatusCode.BadRequest, "invalid_request"), await ErrorOf(PostTokenAsync(client, url, ("grant_type", "password"), ("username", "alice"), ("password", ""))));
            Assert.Equal((HttpStatusCode.BadRequest, "invalid_request"), await ErrorOf(SendAsync(client, HttpMethod.Get, url + "/api/token", null)));
            Assert.Equal((HttpStatusCode.BadRequest, "unsupported_grant_type"), await ErrorOf(PostTokenAsync(client, url, ("grant_type", "client_credentials"))));

            // With a JSON Accept header, the 401 body is JSON whose first link points at the token
            // endpoint.
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json, text/json");
            foreach (var token in new[] { null, "wrong" })
            {
                var (status, body) = await SendAsync(client, HttpMethod.Get, url + "/ui-api/license", token);
                Assert.Equal(HttpStatusCode.Unauthorized, status);
                Assert.Equal(url + "/api/token", (string)JObject.Parse(body)["links"]![0]!["href"]);
            }

            // Bob holds no operation: he may read the license page and run the check, which then
            // carries no error message, but saving is forbidden.
            Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(client, HttpMethod.Get, url + "/ui-api/license", "token-bob")).Status);
            var check = await SendAsync(client, HttpMethod.Get, url + "/ui-api/license/check?licenseName=Acme&licenseKey=x", "token-bob");
            Assert.Null((string)JObject.Parse(check.Body)["errorMessage"]);
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(client, HttpMethod.Post, url + "/ui-api/license", "token-bob", "{\"licenseType\":\"trial\"}")).Status);

            // An unknown licenseType leaves the stored trial in place.
            await SendAsync(client, HttpMethod.Post, url + "/ui-api/license", "token-alice", "{\"licenseType\":\"other\"}");
            Assert.Equal("trial", (string)JObject.Parse((await SendAsync(client, HttpMethod.Get, url + "/ui-api/license", "token-alice")).Body)["licenseType"]);
        });
    }

    /// <summary>
    /// Reads the "error" field of a JSON error body.
    /// </summary>
    private static async Task<(HttpStatusCode, string)> ErrorOf(Task<(HttpStatusCode Status, string Body)> call)
    {
        var (status, body) = await call;
        return (status, (string)JObject.Parse(body)["error"]);
    }

    [Fact]
    public async Task VisibleUsersFollowViewUserTeamsAndMultitenancy()
    {
        using var host = new TestHost();
        host.StartContainer();
        var viewer = await host.AddUserAsync("viewer", "x", Operation.ViewUser);
        var lead = await host.AddUserAsync("lead", "x");
        var member = await host.AddUserAsync("member", "x");
        var other = await host.AddUserAsync("other", "x");
        var team = await host.Get<TeamDatabase>().SaveAsync(new Team(0, "Team", new[] { new TeamMember(lead.UserId), new TeamMember(member.UserId) }), CancellationToken.None);
        await host.Get<Oblatix.ManicTime.Server.Security.ServerRoles.ServerRoleDatabase>().SaveAsync(
            new(100, "Leads", new[] { lead.UserId }, new[] { Operation.ViewUser }, new[] { team.Id }), CancellationToken.None);
        var all = new[] { viewer.UserId, lead.UserId, member.UserId, other.UserId };
        var checker = host.Get<VisibleUsersChecker>();

        // ViewUser given directly lets the viewer see every user asked for.
        Assert.Equal(all, (await host.AsUserAsync(viewer, () => checker.GetUsersVisibleToCurrentUserAsync(all))).Select(a => a.UserId));
        // The role grants ViewUser only for its team, so lead sees the team's members, himself
        // included, and not viewer or other.
        Assert.Equal(new[] { lead.UserId, member.UserId }, (await host.AsUserAsync(lead, () => checker.GetUsersVisibleToCurrentUserAsync(all))).Select(a => a.UserId));
        // No ids asked for gives an empty result.
        Assert.Empty(await host.AsUserAsync(viewer, () => checker.GetUsersVisibleToCurrentUserAsync(Array.Empty<int>())));

        using (var updater = await host.Settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("multitenancyEnabled", true);
            await updater.CommitAsync();
        }
        // With multitenancy on, even a ViewUser holder sees only himself.
        Assert.Equal(new[] { viewer.UserId }, (await host.AsUserAsync(viewer, () => checker.GetAllUsersVisibleToCurrentUserAsync())).Select(a => a.UserId));
    }
}
