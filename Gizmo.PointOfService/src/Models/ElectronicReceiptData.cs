namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// Where an electronic receipt is sent; one of the two must be set.
    /// </summary>
    public class ElectronicReceiptData
    {
        public string CustomerEmail { get; set; }

        public string CustomerPhone { get; set; }
    }
}
