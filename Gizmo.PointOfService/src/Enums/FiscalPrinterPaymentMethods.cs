namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// How a receipt is paid; the value minus one is the ATOL payment type (0 cash, 1 electronic, 2 prepaid, 3 credit, 4 other).
    /// </summary>
    public enum FiscalPrinterPaymentMethods
    {
        Cash = 1,
        Card = 2,
        ElectronicPayment = Card,
        Electronic = Card,
        Electronically = Card,
        Deposit = 3,
        Prepayment = Deposit,
        CreditSales = 4,
        Payment = 5,
    }
}
