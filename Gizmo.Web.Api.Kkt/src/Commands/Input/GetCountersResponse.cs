/*
 * Counter reply whose Counters array holds one GetCountersResponseItem per row. Each row is
 * labelled by its CountersType and ReceiptType strings and carries a count and a total. Beside
 * these it has a breakdown by payment kind, a set of tax columns, and a correction count and sum.
 * No amount is computed from another here, and every value is stored as it arrives.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using System;
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    internal sealed class GetCountersResponse : CommandResponse
    {
        /// <summary>
        /// Starts as the shared empty array, so callers can loop over it without a null check when
        /// no rows arrive.
        /// </summary>
        public GetCountersResponseItem[] Counters { get; set; } = Array.Empty<GetCountersResponseItem>();
    }

    /// <summary>
    /// One counter row. Numeric fields left unset read as 0, and string fields left unset read as
    /// empty.
    /// </summary>
    internal sealed class GetCountersResponseItem
    {
        public string CountersType { get; set; } = string.Empty;
        public string ReceiptType { get; set; } = string.Empty;
        public int Count { get; set; }
        public decimal Sum { get; set; }
        /// <summary>
        /// Cash through CashProvision mirror the payment split fields of RegisterCheckRequest.
        /// Nothing here checks that they add up to Sum.
        /// </summary>
        public decimal Cash { get; set; }
        public decimal ElectronicPayment { get; set; }
        public decimal AdvancePayment { get; set; }
        public decimal Credit { get; set; }
        public decimal CashProvision { get; set; }
        public decimal Tax20 { get; set; }
        public decimal Tax10 { get; set; }
        public decimal Tax0 { get; set; }
        public decimal TaxNo { get; set; }
        public decimal Tax120 { get; set; }
        public decimal Tax110 { get; set; }
        /// <summary>
        /// CorrectionsCount and CorrectionsSum are separate values, not part of Count or Sum as far
        /// as this type goes.
        /// </summary>
        public int CorrectionsCount { get; set; }
        public decimal CorrectionsSum { get; set; }
    }
}
