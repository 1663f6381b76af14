// Stand-in for the online payment gateways (Stripe, Tinkoff, CloudPayments, PaySelection, OPay, Kaspi, Click) : one local HTTP server that checks credentials and request signatures, keeps every payment unpaid until a test marks it paid, then sends the gateway's signed callback.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PaymentGateways;

/// <summary>
/// Merchant accounts the stand-in accepts, and where each gateway sends its callbacks.
/// </summary>
public sealed class PaymentGatewayAccounts
{
    public string StripeSecretKey { get; init; } = "sk_test_standin";
    public string StripeWebhookSecret { get; init; } = "whsec_standin";
    /// <summary>API version written into webhook events (the version the merchant's library expects).</summary>
    public string StripeApiVersion { get; init; }
    public string TinkoffTerminalKey { get; init; } = "TinkoffTerminal";
    public string TinkoffPassword { get; init; } = "tinkoff-password";
    public string CloudPaymentsPublicId { get; init; } = "pk_standin";
    public string CloudPaymentsPassword { get; init; } = "cloud-password";
    public string PaySelectionSiteId { get; init; } = "12345";
    public string PaySelectionSecretKey { get; init; } = "payselection-secret-key";
    public string OPayPublicKey { get; init; } = "OPAYPUB-standin";
    public string OPayPrivateKey { get; init; } = "OPAYPRV-standin";
    public string OPayMerchantId { get; init; } = "256612345678901";
    public string KaspiServiceId { get; init; } = "kaspi-service";
    public string ClickServiceId { get; init; } = "1001";
    public string ClickSecretKey { get; init; } = "click-secret";

    /// <summary>
    /// Callback (webhook) address per gateway: "stripe", "tinkoff", "cloudpayments", "payselection", "opay", "kaspi", "click".
    /// </summary>
    public Dictionary<string, string> CallbackUrls { get; init; } = new();
}

/// <summary>
/// A payment the stand-in knows: amount in major units.
/// </summary>
public sealed class StandInPayment
{
    public string Gateway { get; init; }
    public string Id { get; init; }
    public string OrderId { get; init; }
    public decimal Amount { get; init; }
    public string Currency { get; init; }
    public string Metadata { get; init; }
    public bool Paid { get; set; }
}

/// <summary>
/// The merchant's answer to the last callback; Accepted is the gateway's reading of it.
/// </summary>
public sealed record PaymentCallbackResult(bool Accepted, int StatusCode, string Body);

/// <summary>
/// The local server. Stripe's API is under /stripe, OPay's under /opay/api/v1/international/, the others at the root
/// (their clients call absolute paths).
/// </summary>
public sealed class PaymentGatewayStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly PaymentGatewayAccounts _accounts;
    private readonly ConcurrentDictionary<string, StandInPayment> _payments = new();
    private readonly HttpClient _callbackClient = new();
    private long _lastId = 1000;

    private PaymentGatewayStandIn(WebApplication app, PaymentGatewayAccounts accounts)
    {
        _app = app;
        _accounts = accounts;
    }

    /// <summary>
    /// Root address, e.g. http://127.0.0.1:5123/ .
    /// </summary>
    public string BaseUrl { get; private set; }

    public IReadOnlyCollection<StandInPayment> Payments => _payments.Values.ToArray();

    /// <summary>
    /// Starts the server, by default on 127.0.0.1 and a free port.
    /// </summary>
    public static async Task<PaymentGatewayStandIn> StartAsync(PaymentGatewayAccounts accounts, string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var standIn = new PaymentGatewayStandIn(app, accounts);
        app.MapGet("/stripe/v1/webhook_endpoints", standIn.StripeWebhookEndpointsAsync);
        app.MapPost("/stripe/v1/checkout/sessions", standIn.StripeSessionCreateAsync);
        app.MapPost("/v2/Init", standIn.TinkoffInitAsync);
        app.MapPost("/v2/GetQr", standIn.TinkoffGetQrAsync);
        app.MapPost("/site/notifications/pay/get", standIn.CloudPaymentsNotificationGetAsync);
        app.MapPost("/orders/create", standIn.CloudPaymentsOrderCreateAsync);
        app.MapPost("/webpayments/create", standIn.PaySelectionCreateAsync);
        app.MapPost("/opay/api/v1/international/cashier/create", standIn.OPayCreateAsync);
        app.MapPost("/online", standIn.KaspiOnlineAsync);
        // A manual try marks a payment paid here: POST /standin/paid?url=<payment link>.
        app.MapPost("/standin/paid", (string url) => standIn.MarkPaidAsync(url));
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        standIn.BaseUrl = address.TrimEnd('/') + "/";
        return standIn;
    }

    public async ValueTask DisposeAsync()
    {
        _callbackClient.Dispose();
        await _app.DisposeAsync();
    }

    private string NextId() => Interlocked.Increment(ref _lastId).ToString(CultureInfo.InvariantCulture);

    private StandInPayment Add(string gateway, string id, string orderId, decimal amount, string currency, string metadata = null)
    {
        var payment = new StandInPayment { Gateway = gateway, Id = id, OrderId = orderId, Amount = amount, Currency = currency, Metadata = metadata };
        _payments[gateway + ":" + id] = payment;
        return payment;
    }

    private string PayUrl(string gateway, string id) => $"{BaseUrl}{gateway}/pay/{id}";

    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    private static async Task<string> ReadBodyAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    private static bool BearerIs(HttpContext context, string key) => context.Request.Headers.Authorization.ToString() == "Bearer " + key;

    private static bool BasicIs(HttpContext context, string user, string password)
        => context.Request.Headers.Authorization.ToString() == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));

    #region Stripe

    private async Task StripeWebhookEndpointsAsync(HttpContext context)
    {
        if (!BearerIs(context, _accounts.StripeSecretKey))
        {
            await StripeErrorAsync(context);
            return;
        }
        var data = new JsonArray();
        if (_accounts.CallbackUrls.TryGetValue("stripe", out var url))
            data.Add(new JsonObject { ["id"] = "we_standin", ["object"] = "webhook_endpoint", ["url"] = url, ["status"] = "enabled" });
        await context.Response.WriteAsJsonAsync(new JsonObject { ["object"] = "list", ["data"] = data, ["has_more"] = false, ["url"] = "/v1/webhook_endpoints" });
    }

    private async Task StripeSessionCreateAsync(HttpContext context)
    {
        if (!BearerIs(context, _accounts.StripeSecretKey))
        {
            await StripeErrorAsync(context);
            return;
        }
        var form = await context.Request.ReadFormAsync();
        var unitAmount = decimal.Parse(form["line_items[0][price_data][unit_amount_decimal]"], CultureInfo.InvariantCulture);
        var quantity = int.Parse(form["line_items[0][quantity]"], CultureInfo.InvariantCulture);
        var id = "cs_test_" + NextId();
        var metadata = new JsonObject();
        foreach (var field in form.Where(f => f.Key.StartsWith("payment_intent_data[metadata][", StringComparison.Ordinal)))
            metadata[field.Key["payment_intent_data[metadata][".Length..^1]] = field.Value.ToString();
        var payment = Add("stripe", id, form["client_reference_id"], unitAmount * quantity / 100m, form["line_items[0][price_data][currency]"], metadata.ToJsonString());
        await context.Response.WriteAsJsonAsync(StripeSession(payment, "unpaid"));
    }

    private JsonObject StripeSession(StandInPayment payment, string paymentStatus) => new()
    {
        ["id"] = payment.Id,
        ["object"] = "checkout.session",
        ["amount_total"] = (long)(payment.Amount * 100),
        ["currency"] = payment.Currency,
        ["client_reference_id"] = payment.OrderId,
        ["mode"] = "payment",
        ["payment_status"] = paymentStatus,
        ["status"] = paymentStatus == "paid" ? "complete" : "open",
        ["payment_intent"] = paymentStatus == "paid" ? "pi_" + payment.Id : null,
        ["metadata"] = JsonNode.Parse(payment.Metadata ?? "{}"),
        ["url"] = PayUrl("stripe", payment.Id),
    };

    private static async Task StripeErrorAsync(HttpContext context)
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsJsonAsync(new { error = new { type = "invalid_request_error", code = "api_key_invalid", message = "Invalid API Key provided." } });
    }

    private async Task<PaymentCallbackResult> StripeCallbackAsync(StandInPayment payment)
    {
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var body = new JsonObject
        {
            ["id"] = "evt_" + NextId(),
            ["object"] = "event",
            ["api_version"] = _accounts.StripeApiVersion,
            ["created"] = created,
            ["livemode"] = false,
            ["pending_webhooks"] = 1,
            ["type"] = "checkout.session.completed",
            ["data"] = new JsonObject { ["object"] = StripeSession(payment, "paid") },
        }.ToJsonString();
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_accounts.StripeWebhookSecret));
        var signature = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{created}.{body}")));
        var request = new HttpRequestMessage(HttpMethod.Post, _accounts.CallbackUrls["stripe"]) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Add("Stripe-Signature", $"t={created},v1={signature}");
        return await SendAsync(request);
    }

    #endregion

    #region Tinkoff

    /// <summary>
    /// Token: SHA-256 of the values of the top-level plain fields and Password, ordered by name.
    /// </summary>
    private string TinkoffToken(JsonObject fields)
    {
        var values = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["Password"] = _accounts.TinkoffPassword };
        foreach (var (name, value) in fields)
        {
            if (name != "Token" && value is JsonValue)
                values[name] = value.GetValueKind() switch
                {
                    JsonValueKind.String => value.GetValue<string>(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => value.ToJsonString(),
                };
        }
        return Hex(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(values.Values))));
    }

    private async Task<JsonObject> TinkoffCheckedRequestAsync(HttpContext context)
    {
        var request = JsonNode.Parse(await ReadBodyAsync(context.Request)) as JsonObject;
        if (request?["TerminalKey"]?.GetValue<string>() != _accounts.TinkoffTerminalKey || request["Token"]?.GetValue<string>() != TinkoffToken(request))
        {
            await context.Response.WriteAsJsonAsync(new { Success = false, ErrorCode = "204", Message = "Invalid token.", Details = "The token or terminal key is wrong." });
            return null;
        }
        return request;
    }

    private async Task TinkoffInitAsync(HttpContext context)
    {
        if (await TinkoffCheckedRequestAsync(context) is not { } request)
            return;
        var id = NextId();
        var amount = request["Amount"].GetValue<long>();
        var payment = Add("tinkoff", id, request["OrderId"].GetValue<string>(), amount / 100m, "RUB");
        await context.Response.WriteAsJsonAsync(new
        {
            Success = true, ErrorCode = "0", TerminalKey = _accounts.TinkoffTerminalKey, Status = "NEW",
            PaymentId = long.Parse(id), OrderId = payment.OrderId, Amount = amount, PaymentUrl = PayUrl("tinkoff", id),
        });
    }

    private async Task TinkoffGetQrAsync(HttpContext context)
    {
        if (await TinkoffCheckedRequestAsync(context) is not { } request)
            return;
        var id = request["PaymentId"].ToJsonString();
        if (!_payments.TryGetValue("tinkoff:" + id, out var payment))
        {
            await context.Response.WriteAsJsonAsync(new { Success = false, ErrorCode = "7", Message = "Payment not found." });
            return;
        }
        var svg = $"<svg xmlns=\"http://www.w3.org/2000/svg\"><text>{PayUrl("tinkoff", id)}</text></svg>";
        await context.Response.WriteAsJsonAsync(new { Success = true, ErrorCode = "0", TerminalKey = _accounts.TinkoffTerminalKey, OrderId = payment.OrderId, PaymentId = long.Parse(id), Data = svg });
    }

    private async Task<PaymentCallbackResult> TinkoffCallbackAsync(StandInPayment payment)
    {
        var notification = new JsonObject
        {
            ["TerminalKey"] = _accounts.TinkoffTerminalKey,
            ["OrderId"] = payment.OrderId,
            ["Success"] = true,
            ["Status"] = "CONFIRMED",
            ["PaymentId"] = long.Parse(payment.Id),
            ["ErrorCode"] = "0",
            ["Amount"] = (long)(payment.Amount * 100),
            ["CardId"] = 4400,
            ["Pan"] = "430000******0777",
            ["ExpDate"] = "1230",
        };
        notification["Token"] = TinkoffToken(notification);
        var request = new HttpRequestMessage(HttpMethod.Post, _accounts.CallbackUrls["tinkoff"]) { Content = new StringContent(notification.ToJsonString(), Encoding.UTF8, "application/json") };
        return await SendAsync(request);
    }

    #endregion

    #region CloudPayments

    private async Task CloudPaymentsNotificationGetAsync(HttpContext context)
    {
        if (!BasicIs(context, _accounts.CloudPaymentsPublicId, _accounts.CloudPaymentsPassword))
        {
            context.Response.StatusCode = 401;
            return;
        }
        var registered = _accounts.CallbackUrls.TryGetValue("cloudpayments", out var url);
        await context.Response.WriteAsJsonAsync(new
        {
            Success = true,
            Message = (string)null,
            Model = new { IsEnabled = registered, Address = registered ? url : null, HttpMethod = "POST", Encoding = "UTF8", Format = "CloudPayments" },
        });
    }

    private async Task CloudPaymentsOrderCreateAsync(HttpContext context)
    {
        if (!BasicIs(context, _accounts.CloudPaymentsPublicId, _accounts.CloudPaymentsPassword))
        {
            context.Response.StatusCode = 401;
            return;
        }
        var request = JsonNode.Parse(await ReadBodyAsync(context.Request));
        if (request["Amount"].GetValue<decimal>() <= 0)
        {
            await context.Response.WriteAsJsonAsync(new { Success = false, Message = "Amount must be greater than zero.", Model = (object)null });
            return;
        }
        var id = NextId();
        var payment = Add("cloudpayments", id, request["InvoiceId"]?.GetValue<string>(), request["Amount"].GetValue<decimal>(), request["Currency"]?.GetValue<string>() ?? "RUB", request["JsonData"]?.GetValue<string>());
        await context.Response.WriteAsJsonAsync(new
        {
            Success = true,
            Message = (string)null,
            Model = new { Id = "cp" + id, Number = long.Parse(id), Amount = payment.Amount, Currency = payment.Currency, Url = PayUrl("cloudpayments", id) },
        });
    }

    private async Task<PaymentCallbackResult> CloudPaymentsCallbackAsync(StandInPayment payment)
    {
        var fields = new Dictionary<string, string>
        {
            ["TransactionId"] = payment.Id,
            ["Amount"] = payment.Amount.ToString("0.00", CultureInfo.InvariantCulture),
            ["Currency"] = payment.Currency,
            ["PaymentAmount"] = payment.Amount.ToString("0.00", CultureInfo.InvariantCulture),
            ["PaymentCurrency"] = payment.Currency,
            ["DateTime"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["CardFirstSix"] = "424242",
            ["CardLastFour"] = "4242",
            ["TestMode"] = "1",
            ["Status"] = "Completed",
            ["OperationType"] = "Payment",
            ["InvoiceId"] = payment.OrderId,
            ["Data"] = payment.Metadata ?? string.Empty,
        };
        var body = await new FormUrlEncodedContent(fields).ReadAsStringAsync();
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_accounts.CloudPaymentsPassword));
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(body)));
        var request = new HttpRequestMessage(HttpMethod.Post, _accounts.CallbackUrls["cloudpayments"]) { Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded") };
        request.Content.Headers.ContentType.CharSet = null;
        request.Headers.Add("Content-HMAC", signature);
        request.Headers.Add("X-Content-HMAC", signature);
        return await SendAsync(request);
    }

    #endregion

    #region PaySelection

    private string PaySelectionSign(string text)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_accounts.PaySelectionSecretKey));
        return Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    private async Task PaySelectionCreateAsync(HttpContext context)
    {
        var body = await ReadBodyAsync(context.Request);
        var headers = context.Request.Headers;
        if (headers["X-SITE-ID"] != _accounts.PaySelectionSiteId || headers["X-REQUEST-SIGNATURE"] != PaySelectionSign(body))
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsJsonAsync(new { Code = "Unauthorized", Description = "Site id or request signature is wrong." });
            return;
        }
        var request = JsonNode.Parse(body)["PaymentRequest"];
        var id = NextId();
        Add("payselection", id, request["OrderId"].GetValue<string>(), decimal.Parse(request["Amount"].GetValue<string>(), CultureInfo.InvariantCulture), request["Currency"].GetValue<string>(), body);
        context.Response.StatusCode = 201;
        await context.Response.WriteAsJsonAsync(PayUrl("payselection", id));
    }

    private async Task<PaymentCallbackResult> PaySelectionCallbackAsync(StandInPayment payment)
    {
        var url = _accounts.CallbackUrls["payselection"];
        var body = JsonSerializer.Serialize(new
        {
            Event = "Payment",
            TransactionId = "PS" + payment.Id,
            OrderId = payment.OrderId,
            Amount = payment.Amount.ToString("0.00", CultureInfo.InvariantCulture),
            Currency = payment.Currency,
            DateTime = DateTime.UtcNow.ToString("dd.MM.yyyy HH.mm.ss", CultureInfo.InvariantCulture),
            IsTest = 1,
        });
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Add("X-SITE-ID", _accounts.PaySelectionSiteId);
        request.Headers.Add("X-WEBHOOK-SIGNATURE", PaySelectionSign($"POST\n{url}\n{_accounts.PaySelectionSiteId}\n{body}"));
        return await SendAsync(request);
    }

    #endregion

    #region OPay

    private async Task OPayCreateAsync(HttpContext context)
    {
        if (!BearerIs(context, _accounts.OPayPublicKey) || context.Request.Headers["MerchantId"] != _accounts.OPayMerchantId)
        {
            await context.Response.WriteAsJsonAsync(new { code = "02006", message = "authentication failed" });
            return;
        }
        var request = JsonNode.Parse(await ReadBodyAsync(context.Request));
        var id = NextId();
        var payment = Add("opay", id, request["reference"].GetValue<string>(), request["amount"]["total"].GetValue<decimal>() / 100m, request["amount"]["currency"].GetValue<string>());
        await context.Response.WriteAsJsonAsync(new
        {
            code = "00000",
            message = "SUCCESSFUL",
            data = new { reference = payment.OrderId, orderNo = id, cashierUrl = PayUrl("opay", id), status = "INITIAL" },
        });
    }

    private async Task<PaymentCallbackResult> OPayCallbackAsync(StandInPayment payment)
    {
        var payload = new
        {
            amount = ((long)(payment.Amount * 100)).ToString(CultureInfo.InvariantCulture),
            currency = payment.Currency,
            reference = payment.OrderId,
            refunded = false,
            status = "SUCCESS",
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            token = "T" + payment.Id,
            transactionId = "TX" + payment.Id,
        };
        var signed = $"{{Amount:\"{payload.amount}\",Currency:\"{payload.currency}\",Reference:\"{payload.reference}\",Refunded:f,Status:\"{payload.status}\",Timestamp:\"{payload.timestamp}\",Token:\"{payload.token}\",TransactionID:\"{payload.transactionId}\"}}";
        using var hmac = new HMACSHA3_512(Encoding.UTF8.GetBytes(_accounts.OPayPrivateKey));
        var sha512 = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed)));
        var body = JsonSerializer.Serialize(new { payload, sha512, type = "transaction-status" });
        var request = new HttpRequestMessage(HttpMethod.Post, _accounts.CallbackUrls["opay"]) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        return await SendAsync(request);
    }

    #endregion

    #region Kaspi

    private async Task KaspiOnlineAsync(HttpContext context)
    {
        var request = JsonNode.Parse(await ReadBodyAsync(context.Request));
        if (request["service"]?.GetValue<string>() != _accounts.KaspiServiceId)
        {
            await context.Response.WriteAsJsonAsync(new { code = -1, message = "Unknown service." });
            return;
        }
        var id = NextId();
        Add("kaspi", id, request["orderId"].GetValue<string>(), request["amount"].GetValue<decimal>(), "KZT");
        await context.Response.WriteAsJsonAsync(new { code = 0, redirectUrl = PayUrl("kaspi", id), message = "OK" });
    }

    private async Task<PaymentCallbackResult> KaspiCallbackAsync(StandInPayment payment)
    {
        var query = $"txn_id={payment.Id}&account={payment.OrderId}&sum={payment.Amount.ToString("0.00", CultureInfo.InvariantCulture)}";
        var url = _accounts.CallbackUrls["kaspi"];
        var check = await SendAsync(new HttpRequestMessage(HttpMethod.Get, $"{url}?command=check&{query}"), "result");
        if (!check.Accepted)
            return check;
        return await SendAsync(new HttpRequestMessage(HttpMethod.Get, $"{url}?command=pay&{query}&txn_date={DateTime.Now:yyyyMMddHHmmss}"), "result");
    }

    #endregion

    #region Click

    /// <summary>
    /// Click has no create call: a payment comes from its link (service_id, amount, transaction_param).
    /// </summary>
    private StandInPayment ClickPaymentFromLink(Uri link)
    {
        var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(link.Query);
        if (query["service_id"] != _accounts.ClickServiceId)
            throw new InvalidOperationException("Unknown Click service.");
        var id = NextId();
        return Add("click", id, query["transaction_param"], decimal.Parse(query["amount"], CultureInfo.InvariantCulture), "UZS");
    }

    private async Task<PaymentCallbackResult> ClickCallbackAsync(StandInPayment payment)
    {
        var amount = payment.Amount.ToString("0.00", CultureInfo.InvariantCulture);
        var signTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        string Sign(string prepareId, int action)
            => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes($"{payment.Id}{_accounts.ClickServiceId}{_accounts.ClickSecretKey}{payment.OrderId}{prepareId}{amount}{action}{signTime}"))).ToLowerInvariant();

        var fields = new Dictionary<string, string>
        {
            ["click_trans_id"] = payment.Id,
            ["service_id"] = _accounts.ClickServiceId,
            ["click_paydoc_id"] = payment.Id,
            ["merchant_trans_id"] = payment.OrderId,
            ["amount"] = amount,
            ["action"] = "0",
            ["error"] = "0",
            ["error_note"] = "Success",
            ["sign_time"] = signTime,
            ["sign_string"] = Sign(string.Empty, 0),
        };
        var url = _accounts.CallbackUrls["click"];
        var prepare = await SendAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(fields) }, "error");
        if (!prepare.Accepted)
            return prepare;
        var prepareId = JsonNode.Parse(prepare.Body)["merchant_prepare_id"].ToJsonString();
        fields["action"] = "1";
        fields["merchant_prepare_id"] = prepareId;
        fields["sign_string"] = Sign(prepareId, 1);
        return await SendAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(fields) }, "error");
    }

    #endregion

    /// <summary>
    /// Sends a callback; with <paramref name="resultField"/> the reply must be JSON whose field is 0, else a 2xx status is enough.
    /// </summary>
    private async Task<PaymentCallbackResult> SendAsync(HttpRequestMessage request, string resultField = null)
    {
        using (request)
        using (var response = await _callbackClient.SendAsync(request))
        {
            var body = await response.Content.ReadAsStringAsync();
            var accepted = response.IsSuccessStatusCode;
            if (accepted && resultField != null)
            {
                try
                {
                    accepted = JsonNode.Parse(body)?[resultField]?.GetValue<int>() == 0;
                }
                catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is FormatException)
                {
                    accepted = false;
                }
            }
            return new PaymentCallbackResult(accepted, (int)response.StatusCode, body);
        }
    }

    /// <summary>
    /// Marks the payment behind a payment link paid and sends the gateway's callback(s) to the merchant.
    /// </summary>
    public Task<PaymentCallbackResult> MarkPaidAsync(string paymentUrl)
    {
        var link = new Uri(paymentUrl);
        StandInPayment payment;
        if (link.Host == "my.click.uz")
        {
            payment = ClickPaymentFromLink(link);
        }
        else
        {
            var segments = link.AbsolutePath.Trim('/').Split('/');
            if (segments.Length != 3 || segments[1] != "pay" || !_payments.TryGetValue(segments[0] + ":" + segments[2], out payment))
                throw new InvalidOperationException("Unknown payment link: " + paymentUrl);
        }

        payment.Paid = true;
        return payment.Gateway switch
        {
            "stripe" => StripeCallbackAsync(payment),
            "tinkoff" => TinkoffCallbackAsync(payment),
            "cloudpayments" => CloudPaymentsCallbackAsync(payment),
            "payselection" => PaySelectionCallbackAsync(payment),
            "opay" => OPayCallbackAsync(payment),
            "kaspi" => KaspiCallbackAsync(payment),
            "click" => ClickCallbackAsync(payment),
            _ => throw new InvalidOperationException("Unknown gateway."),
        };
    }
}
