/*
 * Marking-code validation request. Beside the device fields it sends an array of
 * ValidationMarkingGoodCodeData items, each with a name, a barcode and quantity details.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using System;
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class ValidationMarkingCodeRequest : CommandRequest
    {
        public override string Command { get; set; } = "ValidationMarkingCode";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public string TaxVariant { get; set; } = string.Empty;
        public string KktNumber { get; set; } = string.Empty;
        /// <summary>
        /// Starts as the shared empty array, so an unset request sends no items.
        /// </summary>
        public ValidationMarkingGoodCodeData[] GoodCodeDatas { get; set; } = Array.Empty<ValidationMarkingGoodCodeData>();
    }

    /// <summary>
    /// One item to validate. Quantity and PackageQuantity are nullable, so they can be left unset,
    /// while MeasureOfQuantity is always sent and is 0 by default.
    /// </summary>
    internal sealed class ValidationMarkingGoodCodeData
    {
        public string Name { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        /// <summary>
        /// Quantity is a decimal, so fractional amounts keep exact digits.
        /// </summary>
        public decimal? Quantity { get; set; }
        public int MeasureOfQuantity { get; set; }
        public int? PackageQuantity { get; set; }
    }
}
