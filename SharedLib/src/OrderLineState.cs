namespace SharedLib
{
    using System;

    /// <summary>
    /// Delivery state of an order line, as the manager sets it and orders report it.
    /// </summary>
    [Serializable]
    public class OrderLineState
    {
        public int OrderLineId { get; set; }
        public int ProductOrderId { get; set; }
        public int UserId { get; set; }
        public bool IsDelivered { get; set; }
        public decimal DeliveredQuantity { get; set; }
        public DateTime? DeliverTime { get; set; }
    }
}
