// Stand-in for the SMS and flash-call gateways (RedSMS, SMSC, SMS Aero, Twilio, a custom HTTP gateway) : one local HTTP server that checks each gateway's credentials, records every message and answers in that gateway's reply shape.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SmsGateways;

/// <summary>
/// Credentials the stand-in accepts.
/// </summary>
public sealed class SmsGatewayAccounts
{
    public string RedSmsLogin { get; init; } = "redsms";
    public string RedSmsApiKey { get; init; } = "redsms-key";
    public string SmscLogin { get; init; } = "smsc";
    public string SmscPassword { get; init; } = "smsc-password";
    public string SmsAeroLogin { get; init; } = "aero@example.com";
    public string SmsAeroApiKey { get; init; } = "aero-key";
    public string TwilioAccountSid { get; init; } = "AC0123456789";
    public string TwilioAuthToken { get; init; } = "twilio-token";
}

/// <summary>
/// A message the stand-in received: Kind is "sms" or "flashcall"; Text is the message or the call code.
/// </summary>
public sealed record SmsGatewayMessage(string Gateway, string Kind, string To, string From, string Text);

/// <summary>
/// The local server. Paths: /redsms/api/, /smsc/sys/send.php, /smsaero/v2/, /twilio/, /custom/.
/// </summary>
public sealed class SmsGatewayStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly SmsGatewayAccounts _accounts;
    private readonly ConcurrentQueue<SmsGatewayMessage> _messages = new();
    private long _lastId;

    private SmsGatewayStandIn(WebApplication app, SmsGatewayAccounts accounts)
    {
        _app = app;
        _accounts = accounts;
    }

    /// <summary>
    /// Root address, e.g. http://127.0.0.1:5123/ .
    /// </summary>
    public string BaseUrl { get; private set; }

    public IReadOnlyCollection<SmsGatewayMessage> Messages => _messages.ToArray();

    /// <summary>
    /// Starts the server, by default on 127.0.0.1 and a free port.
    /// </summary>
    public static async Task<SmsGatewayStandIn> StartAsync(SmsGatewayAccounts accounts = null, string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var standIn = new SmsGatewayStandIn(app, accounts ?? new SmsGatewayAccounts());
        app.MapPost("/redsms/api/message", standIn.RedSmsAsync);
        app.MapPost("/smsc/sys/send.php", standIn.SmscAsync);
        app.MapPost("/smsaero/v2/sms/send", context => standIn.SmsAeroAsync(context, "sms"));
        app.MapPost("/smsaero/v2/flashcall/send", context => standIn.SmsAeroAsync(context, "flashcall"));
        app.MapPost("/twilio/2010-04-01/Accounts/{sid}/Messages.json", standIn.TwilioAsync);
        app.Map("/custom/{**path}", standIn.CustomAsync);
        // A manual try reads the recorded messages (and so the codes) here.
        app.MapGet("/standin/messages", () => standIn.Messages);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        standIn.BaseUrl = address.TrimEnd('/') + "/";
        return standIn;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private long NextId() => Interlocked.Increment(ref _lastId);

    private void Record(string gateway, string kind, string to, string from, string text)
        => _messages.Enqueue(new SmsGatewayMessage(gateway, kind, to, from, text));

    private static bool TryBasic(HttpContext context, out string user, out string password)
    {
        user = password = null;
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.Ordinal))
            return false;
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2);
        if (pair.Length != 2)
            return false;
        (user, password) = (pair[0], pair[1]);
        return true;
    }

    private static string NewCode() => RandomNumberGenerator.GetInt32(1000, 10000).ToString();

    // RedSMS: form fields, secret = upper hex MD5(ts + API key); {"success", "error_message"}.
    private async Task RedSmsAsync(HttpContext context)
    {
        var form = await context.Request.ReadFormAsync();
        var secret = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(form["ts"] + _accounts.RedSmsApiKey)));
        if (form["login"] != _accounts.RedSmsLogin || form["secret"] != secret)
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsJsonAsync(new { success = false, error_message = "Authorization failed." });
            return;
        }
        var route = form["route"].ToString();
        if (route != "sms" && route != "fcall")
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsJsonAsync(new { success = false, error_message = "Unknown route." });
            return;
        }
        Record("redsms", route == "sms" ? "sms" : "flashcall", form["to"], form["from"], form["text"]);
        await context.Response.WriteAsJsonAsync(new { success = true, items = new[] { new { uuid = Guid.NewGuid(), to = form["to"].ToString() } } });
    }

    // SMSC: login/psw, phones, mes, sender; call=1 is a flash call whose code the gateway makes up; fmt=3 is JSON.
    private async Task SmscAsync(HttpContext context)
    {
        var form = await context.Request.ReadFormAsync();
        if (form["login"] != _accounts.SmscLogin || form["psw"] != _accounts.SmscPassword)
        {
            // This stub answers in JSON whatever fmt is; SMSC replies as plain text unless fmt
            // asks otherwise.
            await context.Response.WriteAsJsonAsync(new { error = "authorise error", error_code = 2 });
            return;
        }
        if (string.IsNullOrEmpty(form["phones"]) || string.IsNullOrEmpty(form["mes"]))
        {
            await context.Response.WriteAsJsonAsync(new { error = "parameters error", error_code = 1 });
            return;
        }
        if (form["call"] == "1")
        {
            var code = NewCode();
            Record("smsc", "flashcall", form["phones"], null, code);
            await context.Response.WriteAsJsonAsync(new { id = NextId(), cnt = 1, code });
            return;
        }
        Record("smsc", "sms", form["phones"], form["sender"], form["mes"]);
        await context.Response.WriteAsJsonAsync(new { id = NextId(), cnt = 1 });
    }

    // SMS Aero: Basic login:API key; {"success", "data", "message"}.
    private async Task SmsAeroAsync(HttpContext context, string kind)
    {
        if (!TryBasic(context, out var login, out var key) || login != _accounts.SmsAeroLogin || key != _accounts.SmsAeroApiKey)
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsJsonAsync(new { success = false, data = (object)null, message = "Not authorized." });
            return;
        }
        var form = await context.Request.ReadFormAsync();
        var to = kind == "sms" ? form["number"].ToString() : form["phone"].ToString();
        var text = kind == "sms" ? form["text"].ToString() : form["code"].ToString();
        if (string.IsNullOrEmpty(to) || string.IsNullOrEmpty(text))
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsJsonAsync(new { success = false, data = (object)null, message = "Validation error." });
            return;
        }
        Record("smsaero", kind, to, kind == "sms" ? form["sign"].ToString() : null, text);
        await context.Response.WriteAsJsonAsync(new { success = true, data = new { id = NextId(), status = 0 }, message = (string)null });
    }

    // Twilio: Basic account SID:auth token; 201 with the message resource, or {"code", "message", "status"}.
    private async Task TwilioAsync(HttpContext context, string sid)
    {
        // Twilio also accepts an API key SID and secret as the Basic pair; this stub takes only
        // the account SID and auth token.
        if (!TryBasic(context, out var user, out var token) || user != sid || sid != _accounts.TwilioAccountSid || token != _accounts.TwilioAuthToken)
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsJsonAsync(new { code = 20003, message = "Authenticate", status = 401 });
            return;
        }
        var form = await context.Request.ReadFormAsync();
        // Twilio also accepts MessagingServiceSid in place of From and MediaUrl in place of Body;
        // this stub refuses a request without From or Body.
        if (string.IsNullOrEmpty(form["To"]) || string.IsNullOrEmpty(form["From"]) || string.IsNullOrEmpty(form["Body"]))
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsJsonAsync(new { code = 21604, message = "A 'To', 'From' and 'Body' parameter is required.", status = 400 });
            return;
        }
        Record("twilio", "sms", form["To"], form["From"], form["Body"]);
        context.Response.StatusCode = 201;
        await context.Response.WriteAsJsonAsync(new { sid = "SM" + NextId(), status = "queued", to = form["To"].ToString(), from = form["From"].ToString(), body = form["Body"].ToString() });
    }

    // Custom gateway: the query string carries to, from and text; any other path part is refused.
    private async Task CustomAsync(HttpContext context)
    {
        var query = context.Request.Query;
        if (string.IsNullOrEmpty(query["to"]) || string.IsNullOrEmpty(query["text"]))
        {
            context.Response.StatusCode = 400;
            return;
        }
        Record("custom:" + context.Request.Method, "sms", query["to"], query["from"], query["text"]);
        await context.Response.WriteAsync("OK");
    }
}
