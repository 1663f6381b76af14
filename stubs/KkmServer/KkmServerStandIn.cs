// Stand-in for the KKM server : answers the commands of POST /Execute from one simulated register (shift, check numbers, counters, cash drawer) and keeps each reply for GetRezult.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KkmServer;

public static class KkmServerStandIn
{
    /// <summary>
    /// Builds the server on the given address; replies use the property names as written
    /// (PascalCase), requests are read case-insensitively.
    /// </summary>
    public static WebApplication Create(string[] args, string defaultUrl)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(defaultUrl);
        var app = builder.Build();
        var register = new KkmRegister();
        app.MapPost("/Execute", async (HttpRequest request) =>
        {
            var command = await JsonNode.ParseAsync(request.Body) as JsonObject;
            return Results.Json(register.Execute(command), KkmRegister.ReplyOptions);
        });
        return app;
    }
}

/// <summary>
/// One fiscal register with its card terminal.
/// </summary>
public sealed class KkmRegister
{
    public static readonly JsonSerializerOptions ReplyOptions = new() { PropertyNamingPolicy = null };

    private const string INN = "7700000000";
    private const string KKT_NUMBER = "0000000000001";

    private readonly object _sync = new();
    private readonly ConcurrentDictionary<string, JsonObject> _replies = new();
    private readonly Dictionary<string, (int Count, decimal Sum, decimal Cash, decimal Electronic)> _counters = new();
    private bool _sessionOpen;
    private int _sessionNumber;
    private int _checkNumber;
    private int _sessionCheckNumber;
    private decimal _cash;
    private (string Id, decimal Amount)? _lastCardPayment;

    public JsonObject Execute(JsonObject request)
    {
        string command = Text(request, "Command");
        string id = Text(request, "IdCommand");
        JsonObject reply;
        lock (_sync)
        {
            reply = command switch
            {
                "OpenShift" => OpenShift(),
                "CloseShift" => CloseShift(),
                "DepositingCash" => CashOperation(Number(request, "Amount"), +1),
                "PaymentCash" => CashOperation(Number(request, "Amount"), -1),
                "RegisterCheck" => RegisterCheck(request),
                "XReport" => _sessionOpen ? Ok() : Error("Смена не открыта"),
                "GetDataKKT" => DataKkt(),
                "GetCounters" => Counters(),
                "GetDataCheck" => DataCheck((int)Number(request, "FiscalNumber")),
                "PayByPaymentCard" => CardPayment(Number(request, "Amount")),
                "EmergencyReversal" => Reversal(),
                "List" => DeviceList(),
                "GetRezult" => StoredResult(id),
                _ => Error($"Команда '{command}' не поддерживается"),
            };
        }

        reply["Command"] = command;
        reply["IdCommand"] = id;
        reply["NumDevice"] = (int)Number(request, "NumDevice");
        if (command != "GetRezult" && !string.IsNullOrEmpty(id))
            _replies[id] = (JsonObject)reply.DeepClone();
        return reply;
    }

    private JsonObject OpenShift()
    {
        if (_sessionOpen)
            return Error("Смена уже открыта");
        _sessionOpen = true;
        _sessionNumber++;
        _sessionCheckNumber = 0;
        return Document();
    }

    private JsonObject CloseShift()
    {
        if (!_sessionOpen)
            return Error("Смена не открыта");
        _sessionOpen = false;
        return Document();
    }

    private JsonObject CashOperation(decimal amount, int sign)
    {
        if (!_sessionOpen)
            return Error("Смена не открыта");
        if (amount <= 0)
            return Error("Сумма операции должна быть больше нуля");
        if (sign < 0 && amount > _cash)
            return Error("Недостаточно наличности в кассе");
        _cash += sign * amount;
        Count(sign > 0 ? "DepositingCash" : "PaymentCash", amount, sign * amount, 0);
        return Document();
    }

    /// <summary>
    /// The check total is the sum of its register lines; the payments must cover it. A return
    /// (TypeCheck 1) gives the cash back from the drawer.
    /// </summary>
    private JsonObject RegisterCheck(JsonObject request)
    {
        if (!_sessionOpen)
            return Error("Смена не открыта");
        decimal total = 0;
        foreach (var line in Field(request, "CheckStrings") as JsonArray ?? new JsonArray())
        {
            if (Field(line as JsonObject, "Register") is JsonObject register)
                total += Number(register, "Amount");
        }
        decimal cash = Number(request, "Cash");
        decimal electronic = Number(request, "ElectronicPayment");
        decimal paid = cash + electronic + Number(request, "AdvancePayment") + Number(request, "Credit") + Number(request, "CashProvision");
        if (total <= 0)
            return Error("Чек не содержит позиций");
        if (paid < total)
            return Error("Сумма указанных оплат меньше суммы чека");
        int type = (int)Number(request, "TypeCheck");
        decimal cashPart = Math.Max(0, total - (paid - cash));
        decimal drawer = type == 1 ? -cashPart : cashPart;
        if (_cash + drawer < 0)
            return Error("Недостаточно наличности в кассе");
        _cash += drawer;
        _sessionCheckNumber++;
        Count(type == 1 ? "SaleReturn" : "Sale", total, drawer, total - cashPart);
        var reply = Document();
        reply["SessionCheckNumber"] = _sessionCheckNumber;
        reply["URL"] = $"http://127.0.0.1/check?i={_checkNumber}&s={total:F2}&fp={FiscalSign(total)}";
        reply["Cash"] = cash;
        reply["ElectronicPayment"] = electronic;
        return reply;
    }

    private JsonObject DataKkt()
    {
        var reply = Ok();
        reply["CheckNumber"] = _checkNumber;
        reply["SessionNumber"] = _sessionNumber;
        reply["LineLength"] = 48;
        reply["URL"] = string.Empty;
        reply["Info"] = new JsonObject
        {
            ["SessionState"] = _sessionOpen ? 2 : 1,
            ["InnOrganization"] = INN,
            ["KktNumber"] = KKT_NUMBER,
            ["FN_IsFiscal"] = true,
        };
        return reply;
    }

    private JsonObject Counters()
    {
        var rows = new JsonArray();
        foreach (var (type, c) in _counters)
            rows.Add(new JsonObject { ["CountersType"] = "Shift", ["ReceiptType"] = type, ["Count"] = c.Count, ["Sum"] = c.Sum, ["Cash"] = c.Cash, ["ElectronicPayment"] = c.Electronic });
        var reply = Ok();
        reply["Counters"] = rows;
        return reply;
    }

    private JsonObject DataCheck(int number) =>
        number > 0 && number <= _checkNumber ? Ok() : Error($"Чек {number} не найден");

    /// <summary>
    /// Every positive amount is approved at once; a real card terminal can decline the payment.
    /// </summary>
    private JsonObject CardPayment(decimal amount)
    {
        if (amount <= 0)
            return Error("Сумма оплаты должна быть больше нуля");
        _lastCardPayment = (Guid.NewGuid().ToString(), amount);
        return Card(_lastCardPayment.Value, "ОПЛАТА");
    }

    private JsonObject Reversal()
    {
        if (_lastCardPayment is not { } payment)
            return Error("Нет операции для отмены");
        _lastCardPayment = null;
        return Card(payment, "ОТМЕНА");
    }

    private JsonObject DeviceList()
    {
        var reply = Ok();
        reply["ListUnit"] = new JsonArray(new JsonObject
        {
            ["IdDevice"] = "1",
            ["NumDevice"] = 0,
            ["TypeDevice"] = "Фискальный регистратор",
            ["NameDevice"] = "Stand-in register",
            ["KktNumber"] = KKT_NUMBER,
            ["INN"] = INN,
            ["OnOff"] = true,
            ["Active"] = true,
        });
        return reply;
    }

    private JsonObject StoredResult(string id)
    {
        if (!_replies.TryGetValue(id, out var stored))
            return Error($"Команда {id} не найдена", 3);
        var reply = Ok();
        reply["Rezult"] = stored.DeepClone();
        return reply;
    }

    private JsonObject Document()
    {
        _checkNumber++;
        var reply = Ok();
        reply["CheckNumber"] = _checkNumber;
        reply["SessionNumber"] = _sessionNumber;
        reply["QRCode"] = $"i={_checkNumber}";
        return reply;
    }

    private static JsonObject Card((string Id, decimal Amount) payment, string title) => new()
    {
        ["Status"] = 0,
        ["UniversalID"] = payment.Id,
        ["Amount"] = payment.Amount,
        ["Slip"] = $"{title} {payment.Amount:F2}",
    };

    private void Count(string type, decimal sum, decimal cash, decimal electronic)
    {
        var c = _counters.GetValueOrDefault(type);
        _counters[type] = (c.Count + 1, c.Sum + sum, c.Cash + cash, c.Electronic + electronic);
    }

    /// <summary>
    /// The sign is a hash of the check number and total, not a value from fiscal storage as a real
    /// register gives.
    /// </summary>
    private string FiscalSign(decimal total) => ((uint)(_checkNumber * 2654435761L ^ (long)(total * 100) * 40503L)).ToString("D10");

    private static JsonObject Ok() => new() { ["Status"] = 0 };

    private static JsonObject Error(string error, int status = 2) => new() { ["Status"] = status, ["Error"] = error };

    private static JsonNode Field(JsonObject obj, string name) =>
        obj?.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    private static string Text(JsonObject obj, string name) => Field(obj, name)?.GetValue<string>() ?? string.Empty;

    private static decimal Number(JsonObject obj, string name) => Field(obj, name) is JsonValue v && v.TryGetValue(out decimal d) ? d : 0;
}
