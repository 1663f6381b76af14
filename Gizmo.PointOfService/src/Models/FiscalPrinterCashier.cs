namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// The cashier a fiscal document is printed for, and which register (INN, device number) the
    /// KKM server should use.
    /// </summary>
    public class FiscalPrinterCashier
    {
        public string Name { get; set; }

        public string INN { get; set; }

        public string KkmInn { get; set; }

        public int NumDevice { get; set; }
    }
}
