using System.Collections.Concurrent;
using System.Globalization;
using Gizmo.PaymentProviders;
using Gizmo.PaymentProviders.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PaymentGateways;

namespace PaymentProviders.Tests;

/// <summary>
/// Plays the server's payment processor: knows the open intents and records the events.
/// </summary>
internal sealed class RecordingProcessor : IPaymentProviderEventProcessor
{
    public ConcurrentDictionary<Guid, decimal> Intents { get; } = new();

    public ConcurrentQueue<PaymentEvent> Events { get; } = new();

    public Task<PaymentValidationResult> ValidatePaymentAsync(Guid paymentIntentId, CancellationToken cToken = default)
        => Task.FromResult(Intents.TryGetValue(paymentIntentId, out var amount)
            ? new PaymentValidationResult(PaymentValidationResultState.ValidPayment, amount)
            : new PaymentValidationResult(PaymentValidationResultState.InvalidPayment));

    public Task<PaymentEventProcessResult> PaymentEventProcessAsync(PaymentEvent paymentEvent, CancellationToken cancellationToken)
    {
        Events.Enqueue(paymentEvent);
        if (!Intents.TryGetValue(paymentEvent.PaymentIntent, out var amount))
            return Task.FromResult(PaymentEventProcessResult.PaymentNotFound);
        return Task.FromResult(amount == paymentEvent.Amount ? PaymentEventProcessResult.Success : PaymentEventProcessResult.PaymentAmountInvalid);
    }
}

/// <summary>
/// Keeps every logged message.
/// </summary>
internal sealed class RecordingLoggerProvider : ILoggerProvider, ILogger
{
    public ConcurrentQueue<string> Messages { get; } = new();

    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        => Messages.Enqueue(formatter(state, exception));

    public void Dispose() { }
}

public sealed class PaymentProvidersTests : IAsyncLifetime
{
    private readonly RecordingLoggerProvider _log = new();
    private readonly RecordingProcessor _processor = new();
    private readonly PaymentGatewayAccounts _accounts = new() { StripeApiVersion = Stripe.StripeConfiguration.ApiVersion };
    private PaymentGatewayStandIn _gateways;
    private WebApplication _server;
    private string _serverUrl;

    public async Task InitializeAsync()
    {
        _gateways = await PaymentGatewayStandIn.StartAsync(_accounts);
        var gateways = _gateways.BaseUrl;

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["Stripe:SecretKey"] = _accounts.StripeSecretKey,
            ["Stripe:WebHookSecretKey"] = _accounts.StripeWebhookSecret,
            ["Stripe:ApiUrl"] = gateways + "stripe",
            ["Tinkoff:TerminalId"] = _accounts.TinkoffTerminalKey,
            ["Tinkoff:Password"] = _accounts.TinkoffPassword,
            ["Tinkoff:ApiUrl"] = gateways,
            ["CloudPayments:PublicId"] = _accounts.CloudPaymentsPublicId,
            ["CloudPayments:Password"] = _accounts.CloudPaymentsPassword,
            ["CloudPayments:ApiUrl"] = gateways,
            ["PaySelection:SiteId"] = _accounts.PaySelectionSiteId,
            ["PaySelection:SecretKey"] = _accounts.PaySelectionSecretKey,
            ["PaySelection:ApiUrl"] = gateways,
            ["OPay:PublicKey"] = _accounts.OPayPublicKey,
            ["OPay:PrivateKey"] = _accounts.OPayPrivateKey,
            ["OPay:MerchantId"] = _accounts.OPayMerchantId,
            ["OPay:ApiUrl"] = gateways + "opay/api/v1/international/",
            ["Kaspi:ServiceId"] = _accounts.KaspiServiceId,
            ["Kaspi:RefererHost"] = "club.example",
            ["Kaspi:ApiUrl"] = gateways,
            ["Click:ServiceId"] = _accounts.ClickServiceId,
            ["Click:MerchantId"] = "2002",
            ["Click:SecretKey"] = _accounts.ClickSecretKey,
        });
        builder.Logging.AddProvider(_log);
        builder.Services.AddSingleton<IPaymentProviderEventProcessor>(_processor);
        builder.Services.AddControllers().AddApplicationPart(typeof(IPaymentProvider).Assembly);
        builder.Services.AddPaymentProviders();
        builder.Services.ConfigurePaymentProviders(builder.Configuration);
        _server = builder.Build();
        _server.MapControllers();
        await _server.StartAsync();
        _serverUrl = _server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/') + "/";

        _accounts.CallbackUrls["stripe"] = _serverUrl + "api/payments/stripe";
        _accounts.CallbackUrls["tinkoff"] = _serverUrl + "api/payments/tinkoff";
        _accounts.CallbackUrls["payselection"] = _serverUrl + "api/payments/payselection";
        _accounts.CallbackUrls["opay"] = _serverUrl + "api/payments/opay";
        _accounts.CallbackUrls["cloudpayments"] = _serverUrl + "api/payments/cloudpayments";
        _accounts.CallbackUrls["kaspi"] = _serverUrl + "api/payments/kaspi";
        _accounts.CallbackUrls["click"] = _serverUrl + "api/payments/click";
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        await _gateways.DisposeAsync();
    }

    private IPaymentProvider GetProvider(string guid)
        => _server.Services.CreateScope().ServiceProvider.GetService<IPaymentProvider>(Guid.Parse(guid));

    private PaymentProviderRequestCreateParameters NewPayment(decimal amount, TaxSystems taxSystem = TaxSystems.Osn)
    {
        var intent = Guid.NewGuid();
        _processor.Intents[intent] = amount;
        return new PaymentProviderRequestCreateParameters
        {
            PaymentIntent = intent,
            Amount = amount,
            Currency = "EUR",
            Description = "Deposit",
            SuccessUrl = "http://127.0.0.1/payments/success",
            CancelUrl = "http://127.0.0.1/payments/failure",
            CustomerEmail = "member@example.com",
            OnlineReceipt = true,
            IsService = true,
            TaxSystem = taxSystem,
            VatRate = VatRates.V20,
            AdvancePaymentType = AdvancePaymentTypes.Full,
        };
    }

    [Theory]
    [InlineData(ProviderGuids.Stripe, "stripe/pay/")]
    [InlineData(ProviderGuids.Tinkoff, "tinkoff/pay/")]
    [InlineData(ProviderGuids.CloudPayments, "cloudpayments/pay/")]
    [InlineData(ProviderGuids.PaySelection, "payselection/pay/")]
    [InlineData(ProviderGuids.OPay, "opay/pay/")]
    [InlineData(ProviderGuids.Kaspi, "kaspi/pay/")]
    [InlineData(ProviderGuids.Click, "https://my.click.uz/services/pay?service_id=1001&merchant_id=2002&amount=125.50&transaction_param=")]
    public async Task PaymentLinkIsCreatedAndPaidCallbackIsAccepted(string guid, string link)
    {
        var parameters = NewPayment(125.50m);

        var result = await GetProvider(guid).CreateAsync(parameters, CancellationToken.None);

        Assert.Equal(PaymentProviderRequestCreateStatusCode.Success, result.StatusCode);
        Assert.StartsWith(link.StartsWith("https:") ? link : _gateways.BaseUrl + link, result.PaymentUrl);
        Assert.StartsWith("data:image/svg+xml;charset=utf-8;base64, ", result.QrImage);
        Assert.Equal(guid == ProviderGuids.Tinkoff, result.NativeQRImage != null);
        Assert.Empty(_processor.Events);

        // The merchant server runs under a culture whose decimal separator is a comma.
        var culture = CultureInfo.DefaultThreadCurrentCulture;
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
        PaymentCallbackResult callback;
        try { callback = await _gateways.MarkPaidAsync(result.PaymentUrl); }
        finally { CultureInfo.DefaultThreadCurrentCulture = culture; }

        Assert.True(callback.Accepted, callback.StatusCode + " " + callback.Body);
        var paymentEvent = Assert.Single(_processor.Events);
        Assert.Equal((Guid.Parse(guid), parameters.PaymentIntent, PaymentEventType.Completed, 125.50m),
            (paymentEvent.Provider, paymentEvent.PaymentIntent, paymentEvent.Type, paymentEvent.Amount));
    }

    [Fact]
    public async Task CloudPaymentsReceiptCarriesSimplifiedIncomeTaxation()
    {
        await GetProvider(ProviderGuids.CloudPayments).CreateAsync(NewPayment(10m, TaxSystems.Simplification_Income), CancellationToken.None);

        var metadata = System.Text.Json.Nodes.JsonNode.Parse(Assert.Single(_gateways.Payments).Metadata);
        var receipt = System.Text.Json.Nodes.JsonNode.Parse(metadata["CloudPayments"].GetValue<string>());
        Assert.Equal(1, receipt["CustomerReceipt"]["taxationSystem"].GetValue<int>());
    }

    [Fact]
    public async Task PaySelectionReceiptCarriesTheIncludedVat()
    {
        await GetProvider(ProviderGuids.PaySelection).CreateAsync(NewPayment(120m), CancellationToken.None);

        var receipt = System.Text.Json.Nodes.JsonNode.Parse(Assert.Single(_gateways.Payments).Metadata)["ReceiptData"]["receipt"];
        Assert.Equal(20m, receipt["vats"][0]["sum"].GetValue<decimal>());
    }

    [Fact]
    public async Task ForgedCallbackIsNotProcessed()
    {
        using var client = new HttpClient();
        var parameters = NewPayment(10m);
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["InvoiceId"] = parameters.PaymentIntent.ToString(), ["PaymentAmount"] = "10.00", ["Status"] = "Completed", ["TestMode"] = "0",
        });
        var request = new HttpRequestMessage(HttpMethod.Post, _serverUrl + "api/payments/cloudpayments") { Content = form };
        request.Headers.Add("Content-HMAC", "Zm9yZ2Vk");
        request.Headers.Add("X-Content-HMAC", "Zm9yZ2Vk");

        using var response = await client.SendAsync(request);

        Assert.True(response.IsSuccessStatusCode);
        Assert.Empty(_processor.Events);
    }

    [Fact]
    public async Task PaySelectionForgedCallbackDoesNotLogTheValidSignature()
    {
        using var client = new HttpClient();
        var parameters = NewPayment(10m);
        var url = _serverUrl + "api/payments/payselection";
        var body = $"{{\"Event\":\"Payment\",\"OrderId\":\"{parameters.PaymentIntent}\",\"Amount\":\"10.00\"}}";
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body) };
        request.Headers.Add("X-SITE-ID", _accounts.PaySelectionSiteId);
        request.Headers.Add("X-WEBHOOK-SIGNATURE", "forged");

        using var response = await client.SendAsync(request);

        using var hmac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(_accounts.PaySelectionSecretKey));
        var valid = Convert.ToHexString(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"POST\n{url}\n{_accounts.PaySelectionSiteId}\n{body}"))).ToLowerInvariant();
        Assert.True(response.IsSuccessStatusCode);
        Assert.Empty(_processor.Events);
        Assert.DoesNotContain(_log.Messages, message => message.Contains(valid));
    }

    [Fact]
    public async Task PaymentIsRefusedWhenNoWebhookIsRegistered()
    {
        _accounts.CallbackUrls.Remove("stripe");

        var result = await GetProvider(ProviderGuids.Stripe).CreateAsync(NewPayment(10m), CancellationToken.None);

        Assert.Equal(PaymentProviderRequestCreateStatusCode.Error, result.StatusCode);
        Assert.Null(result.PaymentUrl);
        Assert.Empty(_gateways.Payments);

        var refused = await GetProvider(ProviderGuids.CloudPayments).CreateAsync(NewPayment(0m), CancellationToken.None);

        Assert.Equal(PaymentProviderRequestCreateStatusCode.Error, refused.StatusCode);
        Assert.Equal("Amount must be greater than zero.", refused.ProviderStatusMessage);
    }
}
