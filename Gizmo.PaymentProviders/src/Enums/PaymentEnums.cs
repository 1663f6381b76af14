namespace Gizmo.PaymentProviders;

/// <summary>
/// Kind of a payment event reported by a gateway; only Completed credits the payment.
/// </summary>
public enum PaymentEventType
{
    Completed,
    Failed,
    Expired,
    Refunded,
    Canceled,
}

/// <summary>
/// Result of applying a payment event.
/// </summary>
public enum PaymentEventProcessResult
{
    Success,
    PaymentNotFound,
    PaymentAlreadyCompleted,
    PaymentAmountInvalid,
    InvalidState,
}

/// <summary>
/// State of a payment intent checked before payment.
/// </summary>
public enum PaymentValidationResultState
{
    ValidPayment,
    InvalidPayment,
    AlreadyProcessed,
    PaymentError,
}

/// <summary>
/// Outcome of creating a payment.
/// </summary>
public enum PaymentProviderRequestCreateStatusCode
{
    Success = 0,
    Error = 1,
    Failure = Error,
}

/// <summary>
/// Tax system of an online receipt; each provider names the values its own way.
/// </summary>
public enum TaxSystems
{
    Osn = 0,
    OSN = Osn,
    UsnD = 1,
    USN = UsnD,
    Simplification_Income = UsnD,
    ErnvdO = 2,
    USN_WITH_OUTCOMES = ErnvdO,
    SimplifiedExpense_Income = ErnvdO,
    Unified = 3,
    PatentP = 5,
    PATENT_OSN = PatentP,
    Patent = PatentP,
}

/// <summary>
/// VAT rate of an online receipt; each provider names the values its own way.
/// </summary>
public enum VatRates
{
    VN = 0,
    NONE = VN,
    Zero = VN,
    V0 = 1,
    VAT_RATE_0 = V0,
    Percent0_Vat = V0,
    V10 = 2,
    VAT_RATE_10 = V10,
    Percent10_Vat = V10,
    V20 = 3,
    VAT_RATE_20 = V20,
    Percent20_Vat = V20,
}

/// <summary>
/// Payment method of an online receipt; each provider names the values its own way.
/// </summary>
public enum AdvancePaymentTypes
{
    Full = 1,
    FULL_ADVANCE = Full,
    Prepayment = 2,
    Partial = Prepayment,
    PREPAYMENT = Prepayment,
    WorkTask = 3,
    FutureAdvance = WorkTask,
    ADVANCE = WorkTask,
    CosmoResidue = 4,
    FullAdvanceAndPartialSettlement = CosmoResidue,
    BASIC = CosmoResidue,
}
