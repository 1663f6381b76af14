using System.Text.Json.Serialization;
using Gizmo.PaymentProviders.Enums;

namespace Gizmo.PaymentProviders.Models.Tinkoff
{
    /// <summary>
    /// Fields shared by all API responses. Numeric fields default to 0 and Success defaults to
    /// false when the body leaves them out.
    /// </summary>
    public class TinkoffResponseBase
    {
        /// <summary>
        /// Terminal Key
        /// </summary>
        public string? TerminalKey { get; set; }

        /// <summary>
        /// Order Id
        /// </summary>
        public string? OrderId { get; set; }

        /// <summary>
        /// Was request successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Payment id
        /// </summary>
        public long PaymentId { get; set; }

        /// <summary>
        /// Error code. In successful cases has 0 value 
        /// </summary>
        public string? ErrorCode { get; set; }

        /// <summary>
        /// Error message
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// Error details message
        /// </summary>
        public string? Details { get; set; }
    }
}
