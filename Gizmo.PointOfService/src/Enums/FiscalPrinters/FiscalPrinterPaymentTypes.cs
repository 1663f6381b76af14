namespace Gizmo.PointOfService.Enums.FiscalPrinters
{
    /// <summary>
    /// Payment kind of a receipt line (the values 1..7 are FFD tag 1214, the payment method sign).
    /// </summary>
    public enum FiscalPrinterPaymentTypes
    {
        Prepaid = 1,
        PrePayment = 2,
        Advance = 3,
        DEPOSIT = Advance,
        FullPayment = 4,
        Partial = 5,
        Credit = 6,
        Payment = 7,
        Cash = 10,
        ElectronicPayment = 11,
        CreditCard = 12,
        BonusPoints = 13,
        Other = 14,
    }
}
