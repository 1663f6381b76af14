/*
 * Checks an OPay notification by rebuilding a canonical text from its payload fields. It signs
 * that text with HMAC-SHA3-512 using the given key. The hex result is compared with the Sha512
 * value the notification carries.
 */
using Gizmo.PaymentProviders.Models.OPay;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using System.Text;

namespace Gizmo.PaymentProviders
{
    public class OPayVerificationHelper
    {
        public static bool VerifySignature(OPayNotificationResponse payload, string secretKey)
        {
            // The doubled braces become literal braces. Keys are left unquoted, and Refunded is
            // written bare. The text must match the sender's format character for character, or
            // the signature will differ.
            string data = "{{Amount:\"{0}\",Currency:\"{1}\",Reference:\"{2}\",Refunded:{3},Status:\"{4}\",Timestamp:\"{5}\",Token:\"{6}\",TransactionID:\"{7}\"}}";
            // Refunded is written as "t" or "f", and a null or empty Token becomes an empty string
            // between its quotes.
            string input =
                string.Format(data, payload.Payload.Amount, payload.Payload.Currency, payload.Payload.Reference, payload.Payload.Refunded ? "t" : "f", payload.Payload.Status,payload.Payload.Timestamp,
                string.IsNullOrEmpty(payload.Payload.Token) ? "" : payload.Payload.Token, payload.Payload.TransactionId);
            string signature = BuildHMAC(input, secretKey);
            // The comparison ignores case because the locally built hex is uppercase.
            return payload.Sha512.Equals(signature, StringComparison.OrdinalIgnoreCase);
        }

        private static string BuildHMAC(string body, string key)
        {
            var keyBytes = Encoding.UTF8.GetBytes(key);
            var messageBytes = Encoding.UTF8.GetBytes(body);

            // Используем BouncyCastle для вычисления HMAC с SHA-3 512
            var hmacBytes = ComputeHMACSHA3_512(keyBytes, messageBytes);

            // BitConverter writes hyphen-separated uppercase pairs. Removing the hyphens gives 128
            // hex characters for the 64-byte MAC.
            return BitConverter.ToString(hmacBytes).Replace("-", "");
        }

        private static byte[] ComputeHMACSHA3_512(byte[] key, byte[] message)
        {
            // SHA3 with a 512-bit output, from BouncyCastle.
            var digest = new Sha3Digest(512);
            var hmac = new HMac(digest);
            hmac.Init(new KeyParameter(key));
            hmac.BlockUpdate(message, 0, message.Length);

            // The buffer is sized from the MAC itself, which is 64 bytes for this digest.
            var result = new byte[hmac.GetMacSize()];
            hmac.DoFinal(result, 0);

            return result;
        }
    }
}
