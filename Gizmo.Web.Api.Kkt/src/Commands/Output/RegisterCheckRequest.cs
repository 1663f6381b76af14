/*
 * Check registration request, the largest payload here. It holds the device, the cashier and
 * client details, tax and correction data, card processing references, slip options, a payment
 * split across five decimal fields and the CheckString lines. Several optional values are nullable
 * so they can be left unset, while most strings default to empty.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using System;
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class RegisterCheckRequest : CommandRequest
    {
        public override string Command { get; set; } = "RegisterCheck";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public string KktNumber { get; set; } = string.Empty;
        /// <summary>
        /// Nullable and unset by default; a UserAttribute is a Name and Value pair.
        /// </summary>
        public UserAttribute? UserAttribute { get; set; }
        public bool IsFiscalCheck { get; set; }
        /// <summary>
        /// TypeCheck and CorrectionType are plain ints with no mapping in this type, and both are 0
        /// unless set.
        /// </summary>
        public int TypeCheck { get; set; }
        public bool NotPrint { get; set; }
        /// <summary>
        /// The new keyword hides CommandRequest.Timeout, so this type has two Timeout properties.
        /// Code reading through this type sees 30, while code reading through a CommandRequest
        /// reference sees 0.
        /// </summary>
        public new int Timeout { get; set; } = 30;
        public int NumberCopies { get; set; }
        public string CashierName { get; set; } = string.Empty;
        public string CashierVATIN { get; set; } = string.Empty;
        public string ClientInfo { get; set; } = string.Empty;
        public string ClientINN { get; set; } = string.Empty;
        public string? ClientAddress { get; set; }
        public string AddressSettle { get; set; } = string.Empty;
        public string PlaceMarket { get; set; } = string.Empty;
        public string? SenderEmail { get; set; }
        public string TaxVariant { get; set; } = string.Empty;
        public int CorrectionType { get; set; }
        public string CorrectionBaseNumber { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so no correction date is distinct from DateTime.MinValue.
        /// </summary>
        public DateTime? CorrectionBaseDate { get; set; }
        public bool PayByProcessing { get; set; }
        /// <summary>
        /// Nullable, unlike NumDevice. Leaving it null means no processing device number is given
        /// even when PayByProcessing is true.
        /// </summary>
        public int? NumDeviceByProcessing { get; set; }
        public string ReceiptNumber { get; set; } = string.Empty;
        /// <summary>
        /// ReceiptNumber, RRNCode and AuthorizationCode are the same references that
        /// TransactionDetailsRequest carries.
        /// </summary>
        public string RRNCode { get; set; } = string.Empty;
        public string AuthorizationCode { get; set; } = string.Empty;
        public bool PrintSlipAfterCheck { get; set; }
        public bool PrintSlipForCashier { get; set; }
        public string AdditionalAttribute { get; set; } = string.Empty;
        /// <summary>
        /// These five decimals default to 0, and nothing here checks their total against the
        /// CheckStrings.
        /// </summary>
        public decimal Cash { get; set; }
        public decimal ElectronicPayment { get; set; }
        public decimal AdvancePayment { get; set; }
        public decimal Credit { get; set; }
        public decimal CashProvision { get; set; }
        public CheckString[] CheckStrings { get; set; } = Array.Empty<CheckString>();
    }
}
