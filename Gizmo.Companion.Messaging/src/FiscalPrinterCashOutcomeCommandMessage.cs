namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Records Amount of cash taken from the drawer.
    /// </summary>
    public class FiscalPrinterCashOutcomeCommandMessage : FiscalPrinterCommandMessageBase
    {
        public FiscalPrinterCashOutcomeCommandMessage()
        {
        }

        public FiscalPrinterCashOutcomeCommandMessage(decimal amount)
        {
            Amount = amount;
        }

        public decimal Amount { get; set; }
    }
}
