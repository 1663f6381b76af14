using Gizmo.PaymentProviders.Models.Tinkoff;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Gizmo.PaymentProviders;

/// <summary>
/// Tinkoff EACQ API Request Mixins
/// </summary>
public class TinkoffTokenGenerator
{
    /// <summary>
    /// The token is SHA-256 over the values joined in ordinal key order, with the password included
    /// as a value. For example, the order is Amount, Description, FailURL, OrderId, Password,
    /// SuccessURL, TerminalKey.
    /// </summary>
    public static string GetToken(TinkoffPaymentRequest paymentRequest, TinkoffTerminal terminal)
    {
        // Extract all values from Payment Request
        var sorted = new SortedDictionary<string, string>()
        {
            { "Description",    paymentRequest.Description ?? string.Empty },
            { "Amount",         paymentRequest.Amount.ToString() },
            { "OrderId",        paymentRequest.OrderId.ToString() },
            { "TerminalKey",    terminal.TerminalId },
            { "Password",       terminal.Password }
        };

        // The URLs are hashed only when they are not null. Any field added to the request and its
        // hash must be added to both, or the signature will not match.
        if (paymentRequest.SuccessURL != null)
        {
            sorted.Add("SuccessURL", paymentRequest.SuccessURL);
        }

        if (paymentRequest.FailURL != null)
        {
            sorted.Add("FailURL", paymentRequest.FailURL);
        }

        // Only the values are joined, with no separator, so the order of the keys decides the
        // string that gets hashed.
        var plainString = string.Join(string.Empty, sorted.Values);
        var hashedString = GetSha256Hash(plainString);

        return hashedString;
    }

    /// <summary>
    /// Generates token for SBP (fast payment system) QR-code request
    /// </summary>
    /// <param name="password">terminal password (from tinkoff terminal page)</param>
    public static string GetSbpToken(
        string terminalId,
        string password,
        long paymentId
   
        )
    {
        // Extract all values from Payment Request
        var sorted = new SortedDictionary<string, string>()
        {
            { "PaymentId", paymentId.ToString() },
            { "DataType",    "IMAGE" },
            { "TerminalKey",    terminalId },
            { "Password",       password }
        };

        var plainString = string.Join(string.Empty, sorted.Values);
        var hashedString = GetSha256Hash(plainString);

        return hashedString;
    }

    /// <summary>
    /// The key order gives the hash input Password + PaymentId + RebillId + TerminalKey.
    /// </summary>
    public static string GenerateChargeToken(TinkoffTerminal terminal, long paymentId, long rebillId)
    {
        var sorted = new SortedDictionary<string, string>()
        {
            { "Password",       terminal.Password },
            { "PaymentId",      paymentId.ToString() },
            { "RebillId",       rebillId.ToString() },
            { "TerminalKey",    terminal.TerminalId },
        };

        var plainString = string.Join(string.Empty, sorted.Values);
        var hashedString = GetSha256Hash(plainString);

        return hashedString;
    }

    public static bool CheckNotificationToken(TinkoffNotificationResponse notificationResponse, string password)
    {
        /*
         * To ensure that the notification was sent by the Acquiring system,
         * use the token transmitted in the notification.
         *
         * 0. Add Terminal (terminal) password to the request as Password value
         * 1. Delete the Data, Token and PayStatus fields from the request array.
         * 2. Arrange all fields of the query (request) in alphabetical order keys.
         * 3. Next, concatenate the field values into one line.
         * 4. Apply Sha256 to the resulting string with UTF-8 encoding.
         * 5. Compare the resulting value with the Token field.
         */
        var receivedHash = notificationResponse.Token;

        // Nulls are left out so that absent fields do not appear in the hash input. Non-string
        // values such as Amount and Success are read back as their text form.
        string jsonStr = JsonConvert.SerializeObject(notificationResponse, new JsonSerializerSettings
        { NullValueHandling = NullValueHandling.Ignore });
        var deserialized = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonStr);
        // Data is serialized under the name "DATA", not "Data", so removing the key "Data" has no
        // effect on it.
        deserialized.Remove("Data");
        deserialized.Remove("Token");
        deserialized.Remove("PayStatus");
        deserialized.Add("Password", password);

        // SortedDictionary orders the keys with the default string comparer, not an ordinal one.
        var sorted = new SortedDictionary<string, string>(deserialized);

        var plainString = string.Join(string.Empty, sorted.Values);

        var token = GetSha256Hash(plainString);

        // The comparison is an exact string match against the lower-case hex digest.
        return receivedHash == token;
    }

    private static string GetSha256Hash(string input)
    {
        using (var hashAlgorithm = SHA256.Create())
        {
            var byteArray = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(input));
            // Produces lower-case hex with no separators, 64 characters for SHA-256.
            var hash = BitConverter.ToString(byteArray).Replace("-", "").ToLowerInvariant();
            return hash;
        }
    }
}
