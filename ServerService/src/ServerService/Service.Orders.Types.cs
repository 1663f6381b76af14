using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using SharedLib;
using System;
using System.Collections.Generic;

namespace ServerService
{
    /// <summary>
    /// An order as the client program sends it (ProductOrderCreate).
    /// </summary>
    [Serializable]
    public class ClientProductOrder
    {
        /// <summary>
        /// Starts as an empty list rather than null, so a new order can be iterated or added to
        /// without a null check.
        /// </summary>
        public List<ClientProductOrderEntry> Entries { get; set; } = new List<ClientProductOrderEntry>();

        /// <summary>
        /// Unlike Entries, this has no default and stays null unless set.
        /// </summary>
        public string UserNote { get; set; }
    }

    /// <summary>
    /// One product of a client order.
    /// </summary>
    [Serializable]
    public class ClientProductOrderEntry
    {
        /// <summary>
        /// Only ProductId, Quantity and PayType of an entry reach the order lines, through
        /// OrderLinesFromOrderEntity.
        /// </summary>
        public int ProductId { get; set; }

        public decimal Quantity { get; set; }

        public OrderLinePayType PayType { get; set; }
    }

    [Serializable]
    public class ProductOrderResult
    {
        public OrderResult Result { get; set; }

        public OrderFailReason FailReason { get; set; }
    }

    [Serializable]
    public class ProductOrderAcceptResult
    {
        public int ProductOrderId { get; set; }

        public int InvoiceId { get; set; }
    }

    /// <summary>
    /// What the client program needs to show its shop: groups, payment methods and products.
    /// </summary>
    [Serializable]
    public class ClientOrderingData
    {
        /// <summary>
        /// OrderingDataGet fills this list and PaymentMethods with ToList before its context is
        /// disposed.
        /// </summary>
        public List<ClientOrderingProductGroup> ProductGroups { get; set; }

        public List<ClientOrderingPaymentMethod> PaymentMethods { get; set; }

        /// <summary>
        /// Typed as IEnumerable, unlike the lists above. OrderingDataGet fills it from
        /// UserProductGet on a context that is disposed when that method returns, so it has to be
        /// enumerable without that context.
        /// </summary>
        public IEnumerable<ClientOrderingProduct> Products { get; set; }
    }

    [Serializable]
    public class ClientOrderingProductGroup
    {
        public int ProductGroupId { get; set; }

        public string Name { get; set; }
    }

    [Serializable]
    public class ClientOrderingPaymentMethod
    {
        public int PaymentMethodId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public int DisplayOrder { get; set; }

        public bool IsClient { get; set; }

        public bool IsOnline { get; set; }
    }

    [Serializable]
    public class ClientOrderingProduct
    {
        public int ProductId { get; set; }

        public int ProductGroupId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public decimal Price { get; set; }

        public int? PointsPrice { get; set; }

        public int? Award { get; set; }

        public PurchaseOptionType PurchaseOptions { get; set; }

        public bool IsOutOfStock { get; set; }

        public int? ProductImageId { get; set; }

        public decimal TaxRate { get; set; }

        public ProductType Type { get; set; }

        public bool HasImage { get; set; }

        public bool IsMemberOnly { get; set; }

        public DateTime CreatedTime { get; set; }
    }

    /// <summary>
    /// An open order as the manager lists it.
    /// </summary>
    [Serializable]
    public class ProductOrderInfo
    {
        public int ProductOrderId { get; set; }

        public int UserId { get; set; }

        public int? OrderHostId { get; set; }

        public DateTime? CreatedTime { get; set; }

        public int? InvoiceId { get; set; }

        public decimal Total { get; set; }

        public decimal Outstanding { get; set; }

        public OrderStatus Status { get; set; }

        public bool IsDelivered { get; set; }

        public InvoiceStatus? InvoiceStatus { get; set; }

        public int? PreferedPaymentMethodId { get; set; }

        public string UserNote { get; set; }

        public IEnumerable<ProductOrderInfoProduct> Products { get; set; }
    }

    [Serializable]
    public class ProductOrderInfoProduct
    {
        public int OrderLineId { get; set; }

        public string Name { get; set; }

        public decimal Quantity { get; set; }

        public decimal DeliveredQuantity { get; set; }

        public bool IsDelivered { get; set; }

        public ProductType Type { get; set; }

        public int? BundleLineId { get; set; }

        public OrderLinePayType PayType { get; set; }
    }

    public partial class Service
    {
        /// <summary>
        /// The order lines (a bundle gives its own and its parts' lines) for one entry of a client order.
        /// </summary>
        private IEnumerable<ProductOL> OrderLinesFromOrderEntity(ClientProductOrderEntry entry, DefaultDbContext cx)
        {
            // The entry's ProductId, Quantity and PayType are the only inputs. The other arguments
            // are passed as null, and nothing else from the client order, such as UserNote,
            // reaches the lines.
            return OrderLineCreate(entry.ProductId, null, null, null, entry.Quantity, entry.PayType, null, cx);
        }
    }
}
