using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Server.Models
{
    /// <summary>
    /// Stock rules are set at construction; only BundledProducts can be reassigned afterwards.
    /// </summary>
    internal sealed class ProductStockInfo : EntityBase
    {
        /// <summary>
        /// Id товара, от которого нужно уменьшать остаток. Если null, то это текущий товар.
        /// </summary>
        public int? StockProductId { get; init; }
        
        public decimal StockProductAmount { get; init; }

        /// <summary>
        /// На складе. Если null - не определено.
        /// </summary>
        public decimal? OnHand { get; init; }

        public bool EnableStock { get; init; }
        
        public bool DisallowSaleIfOutOfStock { get; init; }

        /// <summary>
        /// Уменьшать остаток на другом товаре.
        /// </summary>
        public bool TargetDifferentProduct { get; init; }

        public bool IsBundle { get; init; }
        
        /// <summary>
        /// Влияет ли на остаток сам объединенный товар
        /// </summary>
        public bool BundleSelfStock { get; init; }

        /// <summary>
        /// Defaults to empty so callers can enumerate without a null check, but the setter still
        /// accepts null.
        /// </summary>
        public IEnumerable<IProductBundledModel> BundledProducts { get; set; }
            = Enumerable.Empty<IProductBundledModel>();
    }
}
