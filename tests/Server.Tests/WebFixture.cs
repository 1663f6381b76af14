using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;

using Microsoft.Extensions.Hosting;

using MySqlConnector;

using ServerService;

using SmsGateways;

using SmtpStandIn;

// Every server start writes service.json next to the tests and the server is one instance per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

[CollectionDefinition(Name)]
public sealed class WebCollection : ICollectionFixture<WebFixture>
{
    public const string Name = "web";
}

/// <summary>
/// The server started in-process once for the web tests, on its own database and free ports,
/// with a client carrying the operator token got from the auth API (admin/admin).
/// </summary>
public sealed class WebFixture : IAsyncLifetime
{
    private const string DATABASE = "gizmo_web_test";

    private const string CUSTOM_SMS_PROVIDER = "619929b0-a921-4a84-96a7-11667cbd9f26";

    private static readonly string SERVER = Environment.GetEnvironmentVariable("GIZMO_TEST_MYSQL") ?? "Server=127.0.0.1;Port=3306;User ID=gizmo;Password=gizmo";

    private IHost _host;

    /// <summary>Client of the web port with the operator's bearer token.</summary>
    public HttpClient Http { get; private set; }

    /// <summary>Client of the web port without credentials.</summary>
    public HttpClient Anonymous { get; private set; }

    /// <summary>The mail server the server sends to (service.json Service:SMTP).</summary>
    public SmtpReceiver Mail { get; } = new SmtpReceiver();

    /// <summary>The SMS gateway the server sends to (service.json Service:SMSGateway names the custom HTTP provider).</summary>
    public SmsGatewayStandIn Sms { get; private set; }

    public async Task InitializeAsync()
    {
        await DropDatabaseAsync();
        Sms = await SmsGatewayStandIn.StartAsync();
        int webPort = FreePort();
        string connectionString = new MySqlConnectionStringBuilder(SERVER) { Database = DATABASE }.ConnectionString;
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, Service.SETTINGS_CONFIGURATION_FILE_NAME), $$"""
            {
              "Service": {
                "Database": { "DbType": 0, "DbConnectionString": "{{connectionString}}" },
                "Network": { "BindIpAddress": "127.0.0.1", "BindPort": {{FreePort()}}, "ManagerBindPort": {{FreePort()}} },
                "Web": { "Port": {{webPort}}, "TokenSecret": "{{Guid.NewGuid():N}}{{Guid.NewGuid():N}}" },
                "SMTP": { "IsEnabled": true, "Host": "127.0.0.1", "Port": {{Mail.Port}}, "ReplyToAddress": "server@test.example" },
                "SMSGateway": { "IsEnabled": true, "Current": "{{CUSTOM_SMS_PROVIDER}}" }
              },
              "Global": { "Network": {}, "Subscription": {} }
            }
            """);

        // As Main does before it builds the host: the server reads the web caller through this provider.
        HttpContextIdentityProvider.Current = new HttpPrincipalProvider();
        _host = Service.CreateHostBuilder(Array.Empty<string>()).Build();
        await _host.StartAsync();

        var baseAddress = new Uri($"http://127.0.0.1:{webPort}/");
        Anonymous = new HttpClient { BaseAddress = baseAddress };
        var (status, body) = await SendRawAsync(Anonymous, HttpMethod.Get, "api/v2/auth/accesstoken?username=admin&password=admin");
        Assert.True(status == HttpStatusCode.OK, $"operator token: {status} {body?.ToJsonString()}");
        Http = new HttpClient { BaseAddress = baseAddress };
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", body["result"].Str("token"));

        // Sales, deposits and points are booked on the register named in the operator's token.
        RegisterId = (await PostAsync("api/v2/registers", new { Name = "Test register", Number = 1, MacAddress = UniqueMac() })).Int("id");
        (status, body) = await SendRawAsync(Anonymous, HttpMethod.Get, $"api/v2/auth/accesstoken?username=admin&password=admin&registerId={RegisterId}");
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", body["result"].Str("token"));

        await PutAsync($"api/v2/smsproviders/{CUSTOM_SMS_PROVIDER}/options", new Dictionary<string, string> { ["REQUEST_METHOD"] = "Get", ["REQUEST_URL"] = Sms.BaseUrl + "custom/send?to={TO}&from={FROM}&text={MESSAGE}" });
    }

    /// <summary>The register the operator token of <see cref="Http"/> names.</summary>
    public int RegisterId { get; private set; }

    public async Task DisposeAsync()
    {
        Http?.Dispose();
        Anonymous?.Dispose();
        if (_host != null)
        {
            await _host.StopAsync();
            _host.Dispose();
        }
        Mail.Dispose();
        if (Sms != null)
            await Sms.DisposeAsync();
        await DropDatabaseAsync();
    }

    public Task<JsonNode> GetAsync(string url) => SendAsync(HttpMethod.Get, url);

    public Task<JsonNode> PostAsync(string url, object body = null) => SendAsync(HttpMethod.Post, url, body);

    public Task<JsonNode> PutAsync(string url, object body = null) => SendAsync(HttpMethod.Put, url, body);

    public Task<JsonNode> DeleteAsync(string url) => SendAsync(HttpMethod.Delete, url);

    /// <summary>
    /// Sends as the operator, asserts a success status and returns the envelope's result.
    /// </summary>
    public async Task<JsonNode> SendAsync(HttpMethod method, string url, object body = null)
    {
        var (status, envelope) = await SendRawAsync(Http, method, url, body);
        Assert.True((int)status < 300, $"{method} {url}: {(int)status} {envelope?.ToJsonString()}");
        return envelope?["result"];
    }

    /// <summary>
    /// Sends through the client and returns the status and the parsed body (null when empty or not JSON).
    /// </summary>
    public static async Task<(HttpStatusCode Status, JsonNode Body)> SendRawAsync(HttpClient client, HttpMethod method, string url, object body = null)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body != null)
            request.Content = JsonContent.Create(body, body.GetType());
        using var response = await client.SendAsync(request);
        string text = await response.Content.ReadAsStringAsync();
        JsonNode node = null;
        try { node = text.Length > 0 ? JsonNode.Parse(text) : null; } catch (System.Text.Json.JsonException) { }
        return (response.StatusCode, node);
    }

    /// <summary>Creates a member of the default group and returns its id.</summary>
    public async Task<int> CreateMemberAsync(string username = null)
    {
        var groups = await GetAsync("api/v2/usergroups");
        int groupId = groups["data"].AsArray().First(group => group["isDefault"].GetValue<bool>())["id"].GetValue<int>();
        var created = await PostAsync("api/v2/users", new { Username = username ?? Unique("member"), Password = "secret1", UserGroupId = groupId, Email = Unique("m") + "@test.example" });
        return created["id"].GetValue<int>();
    }

    /// <summary>A MAC address no other test uses.</summary>
    public static string UniqueMac() => string.Join("-", Guid.NewGuid().ToByteArray().Take(6).Select(b => b.ToString("X2")));

    /// <summary>A name no other test uses.</summary>
    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static async Task DropDatabaseAsync()
    {
        using var connection = new MySqlConnection(SERVER);
        await connection.OpenAsync();
        using var drop = new MySqlCommand($"DROP DATABASE IF EXISTS `{DATABASE}`", connection);
        await drop.ExecuteNonQueryAsync();
    }
}

/// <summary>Reads members of the web API's JSON answers.</summary>
public static class JsonNodeExtensions
{
    public static int Int(this JsonNode node, string name) => node[name].GetValue<int>();

    public static decimal Dec(this JsonNode node, string name) => node[name].GetValue<decimal>();

    public static string Str(this JsonNode node, string name) => node[name]?.GetValue<string>();

    public static bool Bool(this JsonNode node, string name) => node[name].GetValue<bool>();

    /// <summary>The items of a paged list or of a plain array.</summary>
    public static JsonArray Items(this JsonNode node) => node is JsonArray array ? array : node["data"].AsArray();
}
