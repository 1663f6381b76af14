namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Records Amount of cash put into the drawer.
    /// </summary>
    public class FiscalPrinterCashIncomeCommandMessage : FiscalPrinterCommandMessageBase
    {
        public FiscalPrinterCashIncomeCommandMessage()
        {
        }

        public FiscalPrinterCashIncomeCommandMessage(decimal amount)
        {
            Amount = amount;
        }

        public decimal Amount { get; set; }
    }
}
