using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Server.Tests;

/// <summary>
/// Web jobs (settings, server status and log, real-time events, public pages) and the
/// rules every API call rests on (authentication, error envelope, validation).
/// </summary>
[Collection(WebCollection.Name)]
public sealed class ServerApiTests(WebFixture web)
{
    /// <summary>
    /// Each value written through the API is read back. Names come from Unique, so reruns against
    /// the shared fixture database do not collide.
    /// </summary>
    [Fact]
    public async Task Variable_currency_and_provider_options_read_back()
    {
        string name = WebFixture.Unique("VAR");
        int variableId = (await web.PostAsync("api/v2/variables", new { Name = name, Value = "C:\\data", AvailableInServer = true })).Int("id");
        Assert.Equal("C:\\data", (await web.GetAsync($"api/v2/variables/{variableId}")).Str("value"));

        int unitId = (await web.PostAsync("api/v2/monetaryunits", new { Name = WebFixture.Unique("coin"), Value = "2.5" })).Int("id");
        // The unit created on the v2 route must also appear in the list of the older route.
        Assert.Contains((await web.GetAsync("api/monetaryunit")).AsArray(), unit => unit.Int("id") == unitId);

        var stripe = (await web.GetAsync("api/v2/paymentproviders")).Items().First(provider => provider.Str("name").Contains("Stripe"));
        await web.PutAsync($"api/v2/paymentproviders/{stripe.Str("guid")}/options", new Dictionary<string, string> { ["SECRET_KEY"] = "sk_test_read_back" });
        var options = await web.GetAsync($"api/v2/paymentproviders/{stripe.Str("guid")}/options");
        // An option pairs metadata.key with value.value, so both nested members are matched.
        Assert.Contains(options["options"].AsArray(), option => option["metadata"].Str("key") == "SECRET_KEY" && option["value"].Str("value") == "sk_test_read_back");
        Assert.NotEmpty((await web.GetAsync("api/v2/smsproviders")).Items());
    }

    [Fact]
    public async Task Status_version_time_and_log()
    {
        Assert.NotNull(await web.GetAsync("api/service/status"));
        Assert.False(string.IsNullOrEmpty((await web.GetAsync("api/service/version")).GetValue<string>()));
        // The bare route answers the server's time, and only the UTC date is compared.
        Assert.Equal(DateTime.UtcNow.Date, (await web.GetAsync("api/service"))!.GetValue<DateTime>().Date);

        // Take(1) lets an empty log pass. A non-empty log checks that one entry reads back by its
        // id.
        foreach (var log in (await web.GetAsync("api/v2/log")).Items().Take(1))
            Assert.Equal(log.Str("message"), (await web.GetAsync($"api/v2/log/{log.Int("id")}")).Str("message"));
        // A message filter that compares for equality answers with the matching entries.
        Assert.NotNull((await web.GetAsync("api/v2/log?message=started&messageCompareOption=Equals")).Items());
    }

    [Fact]
    public async Task Event_channels_deliver_the_assistance_request_and_hosts_created_after_they_opened()
    {
        int typeId = (await web.PostAsync("api/v2/assistancerequesttype", new { Title = WebFixture.Unique("evt") })).Int("id");
        int hostId = (await web.PostAsync("api/v2/hosts", new { Name = WebFixture.Unique("pc"), Number = Random.Shared.Next(100000, 200000), HostComputer = new { MacAddress = WebFixture.UniqueMac() } })).Int("id");
        Assert.NotEmpty((await web.GetAsync("api/v2/events/metadata")).AsArray());

        string channel = "api/v2/events/channel/" + WebFixture.Unique("chl");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The poll is started and given a second before the request is created, so the event
        // arrives on an open channel. Every poll shares the 30-second token.
        var firstPoll = web.Http.GetStringAsync(channel, cts.Token);
        await Task.Delay(1000);
        int requestId = (await web.PostAsync("api/v2/assistancerequest", new { AssistanceRequestTypeId = typeId, HostId = hostId, Note = "event" })).Int("id");

        // The first answer may carry another event, so polling goes on until one names the new
        // request.
        var messages = new List<JsonNode> { JsonNode.Parse(await firstPoll)?["result"] };
        while (!messages.Any(message => message?["assistanceRequestId"]?.GetValue<int>() == requestId))
            messages.Add(JsonNode.Parse(await web.Http.GetStringAsync(channel, cts.Token))?["result"]);

        // The entity channel opened before two hosts are created delivers their additions.
        string entity = "api/v2/events/entity?connectionId=" + WebFixture.Unique("ent");
        var entityPoll = web.Http.GetStringAsync(entity, cts.Token);
        await Task.Delay(1000);
        var hostIds = new List<int>();
        for (int i = 0; i < 2; i++)
            hostIds.Add((await web.PostAsync("api/v2/hosts", new { Name = WebFixture.Unique("pc"), Number = Random.Shared.Next(100000, 200000), HostComputer = new { MacAddress = WebFixture.UniqueMac() } })).Int("id"));

        var changes = new List<JsonNode> { JsonNode.Parse(await entityPoll)?["result"] };
        // Both hosts must show up as HostComputer changes, in any order and among any other
        // changes.
        while (!hostIds.All(id => changes.Any(change => change?["entityId"]?.GetValue<int>() == id && change.Str("entityType") == "HostComputer")))
            changes.Add(JsonNode.Parse(await web.Http.GetStringAsync(entity, cts.Token))?["result"]);
    }

    [Fact]
    public async Task Landing_page_registration_page_and_language_switch()
    {
        string home = await web.Anonymous.GetStringAsync("/");
        Assert.Contains("/memberregistration", home, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(HttpStatusCode.OK, (await web.Anonymous.GetAsync("/memberregistration")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await web.Anonymous.GetAsync("/payments/success")).StatusCode);

        // Redirects are not followed, so the 302 and its Set-Cookie header stay visible.
        using var noRedirect = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = web.Anonymous.BaseAddress };
        var response = await noRedirect.GetAsync("/setlanguage?culture=ru-RU&returnUrl=/");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), cookie => cookie.Contains("ru-RU"));
    }

    [Fact]
    public async Task Api_refuses_missing_or_wrong_credentials_and_takes_basic()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await web.Anonymous.GetAsync("api/v2/users")).StatusCode);
        // A wrong password answers 401, the same as a missing credential.
        Assert.Equal(HttpStatusCode.Unauthorized, (await web.Anonymous.GetAsync("api/v2/auth/accesstoken?username=admin&password=wrong")).StatusCode);

        using var basic = new HttpClient { BaseAddress = web.Anonymous.BaseAddress };
        // The header value is the base64 of the UTF-8 bytes of "admin:admin".
        basic.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin")));
        Assert.Equal(HttpStatusCode.OK, (await basic.GetAsync("api/v2/users")).StatusCode);
    }

    [Fact]
    public async Task Errors_come_in_the_envelope_with_their_status()
    {
        // The id is taken as not existing. The envelope's httpStatusCode mirrors the response
        // status, and the message names the id.
        var (status, body) = await WebFixture.SendRawAsync(web.Http, HttpMethod.Get, "api/v2/users/987654");
        Assert.True((int)status >= 400, status.ToString());
        Assert.Equal((int)status, body.Int("httpStatusCode"));
        Assert.Contains("987654", body.Str("message"));

        (status, body) = await WebFixture.SendRawAsync(web.Http, HttpMethod.Post, "api/v2/users", new { Username = "has space", UserGroupId = 1 });
        // The space in the username fails validation, and the errors list names the property.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains(body["errors"].AsArray(), error => error.Str("propertyName") == "Username");

        string username = WebFixture.Unique("dup");
        await web.CreateMemberAsync(username);
        // The data layer's uniqueness exception carries no filter code, so it answers 500 with its message.
        (status, body) = await WebFixture.SendRawAsync(web.Http, HttpMethod.Post, "api/v2/users", new { Username = username, UserGroupId = 1 });
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Contains(username, body.Str("message"));

        (status, body) = await WebFixture.SendRawAsync(web.Http, HttpMethod.Post, "api/v2/productgroups", new { Name = "x", DisplayOrder = "not a number" });
        // A string where DisplayOrder takes a number is refused with 400, in the same envelope.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal(400, body.Int("httpStatusCode"));
    }
}
