/*
 * Maps the status string of an API reply to TinkoffPaymentStatus for the ChargeStatus and
 * PayStatus properties; any unrecognised value becomes Unknown.
 */
using System.Collections.Generic;
using Gizmo.PaymentProviders.Enums;

namespace Gizmo.PaymentProviders
{
    public class TinkoffPaymentStatusConverter
    {
        /// <summary>
        /// Lookup uses the default case-sensitive comparer, so "confirmed" yields Unknown.
        /// </summary>
        private static readonly Dictionary<string, TinkoffPaymentStatus> paymentStatusDict = new()
        {
            { "AUTHORIZED", TinkoffPaymentStatus.Authorized },
            { "CONFIRMED", TinkoffPaymentStatus.Confirmed },
            { "REVERSED", TinkoffPaymentStatus.Reversed },
            { "REFUNDED", TinkoffPaymentStatus.Refunded },
            { "PARTIAL_REFUNDED", TinkoffPaymentStatus.PartialRefunded },
            { "REJECTED", TinkoffPaymentStatus.Rejected },
        };
        /// <summary>
        /// Null, empty or whitespace input returns Unknown before the lookup.
        /// </summary>
        public static TinkoffPaymentStatus GetStatus(string? status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return TinkoffPaymentStatus.Unknown;
            }

            if (paymentStatusDict.TryGetValue(status, out var paymentStatus))
            {
                return paymentStatus;
            }

            return TinkoffPaymentStatus.Unknown;
        }
    }
}
