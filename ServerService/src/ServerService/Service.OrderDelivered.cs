using System;
using System.Collections.Generic;
using SharedLib;

namespace ServerService
{
    /// <summary>
    /// An order, or lines of it, got delivered.
    /// </summary>
    [Serializable]
    public class OrderDeliveredArgs : EventArgs
    {
        public OrderDeliveredArgs()
        {
        }

        public OrderDeliveredArgs(int userId, int orderId)
        {
            UserId = userId;
            OrderId = orderId;
        }

        public int UserId { get; set; }

        public int OrderId { get; set; }

        /// <summary>
        /// Whether the whole order is delivered.
        /// </summary>
        public bool IsDelivered { get; set; }

        public DateTime? DeliverTime { get; set; }

        /// <summary>
        /// Delivery state of every line of the order.
        /// </summary>
        public List<OrderLineState> States { get; set; }
    }
}
