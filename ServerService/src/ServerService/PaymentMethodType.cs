namespace ServerService
{
    /// <summary>
    /// The built-in payment methods, by their fixed (negative) payment method ids.
    /// </summary>
    public enum PaymentMethodType
    {
        Points = -4,
        Deposit = -3,
        CreditCard = -2,
        Cash = -1,
        POINTS = Points,
        LOYALITY_POINTS = Points,
        DEPOSIT = Deposit,
        CASH = Cash,
    }
}
