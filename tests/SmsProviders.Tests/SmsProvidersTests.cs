using Gizmo.SmsProviders;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SmsGateways;

namespace SmsProviders.Tests;

public sealed class SmsProvidersTests : IAsyncLifetime
{
    /// <summary>
    /// These must equal the GUIDs of the provider types, as the last test checks.
    /// </summary>
    private const string RedSms = "f01c0571-26a7-4c97-8cf1-f939043e29fa";
    private const string Custom = "619929b0-a921-4a84-96a7-11667cbd9f26";
    private const string Smsc = "3b1c1a9e-6f0e-4f43-9b57-2d2f0e7d9c31";
    private const string SmsAero = "8f4d2c6b-1a3e-4b7c-9d52-6e0a4f1b8c27";
    private const string Twilio = "c5e7a2d9-4b16-4f8e-a3c0-9d1b6e2f7a48";
    private const string Phone = "79990001122";

    private SmsGatewayStandIn _gateway;

    public async Task InitializeAsync() => _gateway = await SmsGatewayStandIn.StartAsync();

    public async Task DisposeAsync() => await _gateway.DisposeAsync();

    private ISmsProvider GetProvider(string guid, bool validCredentials = true)
    {
        var accounts = new SmsGatewayAccounts();
        // Invalid credentials append "-wrong" to each secret. The custom provider is sent to the
        // "missing" route instead.
        var bad = validCredentials ? string.Empty : "-wrong";
        var url = _gateway.BaseUrl;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["REDSMS:Login"] = accounts.RedSmsLogin,
            ["REDSMS:ApiKey"] = accounts.RedSmsApiKey + bad,
            ["REDSMS:FlashCodeLength"] = "Four",
            ["REDSMS:ApiUrl"] = url + "redsms/api/",
            ["SMSC.RU:Login"] = accounts.SmscLogin,
            ["SMSC.RU:Password"] = accounts.SmscPassword + bad,
            ["SMSC.RU:ApiUrl"] = url + "smsc/sys/send.php?pp549585",
            ["SMSAERO:Login"] = accounts.SmsAeroLogin,
            ["SMSAERO:ApiKey"] = accounts.SmsAeroApiKey + bad,
            ["SMSAERO:Signature"] = "Gizmo",
            ["SMSAERO:ApiUrl"] = url + "smsaero/v2/",
            ["TWILIO:AccountSID"] = accounts.TwilioAccountSid,
            ["TWILIO:AuthToken"] = accounts.TwilioAuthToken + bad,
            ["TWILIO:From"] = "+15005550006",
            ["TWILIO:ApiUrl"] = url + "twilio/",
            ["Custom:RequestMethod"] = "Get",
            ["Custom:RequestUrl"] = url + (validCredentials ? "custom" : "missing") + "/send?to={TO}&from={FROM}&text={MESSAGE}",
        }).Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSmsProviders();
        services.ConfigureSmsProviders(configuration);
        return services.BuildServiceProvider().GetService<ISmsProvider>(Guid.Parse(guid));
    }

    /// <summary>
    /// Twilio records its configured From number rather than the sender argument. The custom
    /// gateway records its request method with its name.
    /// </summary>
    [Theory]
    [InlineData(RedSms, "redsms", "Gizmo")]
    [InlineData(Smsc, "smsc", "Gizmo")]
    [InlineData(SmsAero, "smsaero", "Gizmo")]
    [InlineData(Twilio, "twilio", "+15005550006")]
    [InlineData(Custom, "custom:GET", "Gizmo")]
    public async Task ProviderSendsSmsThatTheGatewayRecords(string guid, string gateway, string sender)
    {
        await GetProvider(guid).SendSmsAync("Gizmo", Phone, "Your code 4711", CancellationToken.None);

        var message = Assert.Single(_gateway.Messages);
        Assert.Equal(new SmsGatewayMessage(gateway, "sms", Phone, sender, "Your code 4711"), message);
    }

    [Fact]
    public async Task CustomProviderSendsTextWithAmpersandWhole()
    {
        // The ampersand must be encoded into {MESSAGE} so it does not split the query and the text
        // arrives whole.
        await GetProvider(Custom).SendSmsAync("Gizmo", Phone, "Your code 4711 & welcome", CancellationToken.None);

        Assert.Equal("Your code 4711 & welcome", Assert.Single(_gateway.Messages).Text);
    }

    [Theory]
    [InlineData(RedSms, "redsms")]
    [InlineData(Smsc, "smsc")]
    [InlineData(SmsAero, "smsaero")]
    public async Task FlashCallReturnsTheCodeTheGatewayCalledWith(string guid, string gateway)
    {
        var result = await ((IFlashCallProvider)GetProvider(guid)).FlashCallAsync(Phone, CancellationToken.None);

        var message = Assert.Single(_gateway.Messages);
        Assert.Equal((gateway, "flashcall", Phone), (message.Gateway, message.Kind, message.To));
        // The returned code is the one the gateway was called with.
        Assert.Equal(message.Text, result.Code);
        Assert.Equal(4, result.NumberOfCharacters);
    }

    [Fact]
    public async Task ProviderWithoutFlashCallRefusesIt()
    {
        // The cast succeeds, but Twilio throws NotSupportedException without calling the gateway.
        await Assert.ThrowsAsync<NotSupportedException>(() => ((IFlashCallProvider)GetProvider(Twilio)).FlashCallAsync(Phone, CancellationToken.None));
        Assert.Empty(_gateway.Messages);
    }

    [Theory]
    [InlineData(RedSms, "Authorization failed.", null)]
    [InlineData(Smsc, "authorise error", "2")]
    [InlineData(SmsAero, "Not authorized.", null)]
    [InlineData(Twilio, "Authenticate", "20003")]
    public async Task GatewayErrorReplyBecomesProviderException(string guid, string message, string code)
    {
        // RedSms and SmsAero replies carry no code, so their expected code is null.
        var exception = await Assert.ThrowsAsync<SMSProviderException>(() => GetProvider(guid, validCredentials: false).SendSmsAync("Gizmo", Phone, "Your code 4711", CancellationToken.None));

        Assert.Equal((message, code), (exception.Message, exception.ProvderErrorCode));
        Assert.Empty(_gateway.Messages);
    }

    [Fact]
    public async Task CustomGatewayErrorStatusFailsTheSend()
    {
        // The custom provider has no error reply to read, so the error status from the "missing"
        // route surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => GetProvider(Custom, validCredentials: false).SendSmsAync("Gizmo", Phone, "Your code 4711", CancellationToken.None));
    }

    [Fact]
    public void ServerListsEveryProviderByItsGuid()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSmsProviders();
        services.ConfigureSmsProviders(new ConfigurationBuilder().Build());

        // Both sides are sorted, so registration order does not matter.
        var guids = services.BuildServiceProvider().GetServiceTypes<ISmsProvider>().Select(type => type.GUID.ToString()).OrderBy(guid => guid);

        Assert.Equal(new[] { RedSms, Custom, Smsc, SmsAero, Twilio }.OrderBy(guid => guid), guids);
    }
}
