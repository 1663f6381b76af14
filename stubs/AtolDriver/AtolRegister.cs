// Stand-in for the ATOL fiscal driver v10 : the simulated register behind every Fptr (shift, document numbers, open receipt, cash drawer).
namespace Atol.Drivers10.Fptr
{
    public sealed class AtolRegister
    {
        /// <summary>
        /// The register the driver is attached to; a new one starts with the shift closed.
        /// </summary>
        public static AtolRegister Current { get; set; } = new AtolRegister();

        public bool ShiftOpen { get; private set; }
        public bool ShiftExpired { get; set; }
        public int ShiftNumber { get; private set; }
        public int DocumentNumber { get; private set; }
        public decimal CashInDrawer { get; private set; }
        public string FiscalSign { get; private set; } = string.Empty;
        public List<string> Printed { get; } = new();
        internal AtolReceipt Receipt { get; set; }

        internal void OpenShift()
        {
            ShiftOpen = true;
            ShiftNumber++;
            NextDocument("Открытие смены");
        }

        internal void CloseShift()
        {
            ShiftOpen = false;
            ShiftExpired = false;
            NextDocument("Закрытие смены");
        }

        internal void PrintXReport() => Printed.Add("X-отчет");

        internal void CashOperation(decimal sum)
        {
            CashInDrawer += sum;
            NextDocument(sum > 0 ? "Внесение" : "Выплата");
        }

        internal void CloseReceipt()
        {
            // Operation types 1 (sale) and 4 (income refund) bring cash in; the others give it back.
            var cash = Math.Min(Receipt.CashPaid, Receipt.Sum - (Receipt.Paid - Receipt.CashPaid));
            CashInDrawer += Receipt.OperationType is 1 or 4 ? cash : -cash;
            NextDocument($"Чек {Receipt.OperationType} на {Receipt.Sum:F2}");
            Receipt = null;
        }

        private void NextDocument(string text)
        {
            DocumentNumber++;
            // The fiscal sign is a check value over the document number, shift and drawer.
            FiscalSign = ((uint)(DocumentNumber * 2654435761L ^ ShiftNumber * 40503L ^ (long)(CashInDrawer * 100))).ToString("D10");
            Printed.Add(text);
        }
    }

    internal sealed class AtolReceipt
    {
        public int OperationType { get; set; }
        public decimal Sum { get; set; }
        public decimal Paid { get; set; }
        public decimal CashPaid { get; set; }
    }
}
