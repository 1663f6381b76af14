/*
 * Builds the list of products a user group may order, optionally narrowed by host group, from a
 * database context the caller supplies. One filtered product query is run twice against the
 * database: once projected into flat ordering records with group prices, tax, stock and type
 * resolved, and once to fetch the component pricing of bundle products. The bundle results are
 * then used to overwrite the price of each bundle record before the finished list is returned. The
 * method owns no state and does not dispose the context it is given.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;

using Microsoft.Extensions.Hosting;

using SharedLib;

#endregion

namespace ServerService
{
    [Export(typeof(IGizmoService))]
    [Export(typeof(IHostService))]
    [Export(typeof(ILicenseManagmentService))]
    [Export(typeof(IConfigurableService))]
    [Export(typeof(IUserService))]
    [Export(typeof(IGizmoServiceLog))]
    [Export(typeof(IDBRepository))]
    [Export]
    [Export(typeof(IGizmoDbContextProvider))]
    [Export(typeof(IGizmoDbContextProviderConcrete))]
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Returns orderable products for userGroupId; when hostGroupId is null the host-group
        /// visibility filter is skipped entirely, so products hidden on any host group still
        /// appear.
        /// </summary>
        IEnumerable<ClientOrderingProduct> UserProductGet(int userGroupId, int? hostGroupId, DefaultDbContext cx)
        {
            // The context is checked before any query is composed against it.
            ThrowIfContextIsNull(cx);

            // Still an unexecuted IQueryable, so the extra host-group filter below and both later
            // queries reuse these filters and each runs as its own database round trip.
            var products = cx.Products.AsQueryable()
                .Where(product => !product.IsDeleted)
                .Where(product => !product.OrderOptions.HasFlag(OrderOptionType.Disabled))
                .Where(product => !product.OrderOptions.HasFlag(OrderOptionType.Archived))
                .Where(product => !product.DisallowedUserGroups.Where(d => d.IsDisallowed && d.UserGroupId == userGroupId).Any());
            // Hiding applies only when a host group is given and a hidden entry for that exact
            // group has IsHidden set.
            if (hostGroupId.HasValue)
            {
                // Comparing an int to the nullable hostGroupId is a lifted comparison, matching
                // only entries whose HostGroupId equals the given value.
                products = products.Where(product => !product.HiddenHostGroups.Where(a => a.IsHidden && a.HostGroupId == hostGroupId).Any());
            }

            // The first projection runs on the database and ToList materializes it; the second
            // Select is deferred and builds new ClientOrderingProduct objects each time q is
            // enumerated. TaxRate is the value of the enabled tax with the highest UseOrder, or 0
            // when none is enabled. StockAmount is null when stock is disabled; otherwise it is
            // the OnHand of the highest-Id transaction, read from the linked StockProduct when one
            // is set. Each of Price, PointsPrice and PurchaseOptions falls back to the product's
            // own value separately, so a group price of 4.00 with no PointsPrice yields Price 4.00
            // and the product's PointsPrice. IsOutOfStock uses a lifted comparison, so a null
            // StockAmount is never treated as out of stock.
            var q = products.Select(product => new
                                                   {
                                                       product.Id,
                                                       product.Name,
                                                       product.ProductGroupId,
                                                       product.Description,
                                                       product.Price,
                                                       product.PointsPrice,
                                                       product.Points,
                                                       product.PurchaseOptions,
                                                       ProductImageId = product.Images
                                                                                           .Select(image => (int?)image.Id)
                                                                                           .FirstOrDefault(),
                                                       TaxRate = product.Taxes
                                                                                .Where(tax => tax.IsEnabled)
                                                                                .OrderByDescending(tax => tax.UseOrder)
                                                                                .Select(tax => (decimal?)tax.Tax.Value)
                                                                                .FirstOrDefault() ?? 0M,
                                                       GroupPrice =
                                                           product.UserGroupPrices
                                                                  .Where(price => price.IsEnabled && price.UserGroupId == userGroupId)
                                                                  .Select(price => new
                                                                                       {
                                                                                           price.Price,
                                                                                           price.PointsPrice,
                                                                                           price.PurchaseOptions
                                                                                       })
                                                                  .FirstOrDefault(),
                                                       product.StockOptions,
                                                       StockAmount = !product.StockOptions.HasFlag(StockOptionType.EnableStock) ?
                                                                     (decimal?)null
                                                                     : product.StockProductId == null
                                                                         ? product.StockTransactions
                                                                                  .OrderByDescending(transaction => transaction.Id)
                                                                                  .Select(transaction => transaction.OnHand)
                                                                                  .FirstOrDefault()
                                                                         : product.StockProduct.StockTransactions
                                                                                  .OrderByDescending(transaction => transaction.Id)
                                                                                  .Select(transaction => transaction.OnHand)
                                                                                  .FirstOrDefault(),
                                                       Type = product is ProductTime ? ProductType.Timing : product is ProductBundle ? ProductType.Bundle : ProductType.Normal,
                                                       HasImage = product.Images.Any(),
                                                       IsMemberOnly = product.OrderOptions.HasFlag(OrderOptionType.MembersOnly),
                                                       product.CreatedTime
                                                   })
                        .ToList()
                        .Select(product => new ClientOrderingProduct
                                           {
                                               ProductId = product.Id,
                                               ProductGroupId = product.ProductGroupId,
                                               Name = product.Name,
                                               Description = product.Description,
                                               Price = product?.GroupPrice?.Price ?? product.Price,
                                               PointsPrice = product?.GroupPrice?.PointsPrice ?? product.PointsPrice,
                                               Award = product.Points,
                                               PurchaseOptions = product?.GroupPrice?.PurchaseOptions ?? product.PurchaseOptions,
                                               IsOutOfStock = product.StockOptions.HasFlag(StockOptionType.EnableStock) && product.StockAmount <= 0,
                                               ProductImageId = product.ProductImageId,
                                               TaxRate = product.TaxRate,
                                               Type = product.Type,
                                               HasImage = product.HasImage,
                                               IsMemberOnly = product.IsMemberOnly,
                                               CreatedTime = product.CreatedTime
                                           });
            // A second query over the same filtered products, limited to bundles, that collects
            // each bundled item's unit price, quantity and any price set for this user group.
            // Unlike GroupPrice above, these user prices are filtered only by user group, with no
            // IsEnabled check.
            var bundleProductPricing = products.OfType<ProductBundle>()
                                         .Select(productBundle => new
                                                                  {
                                                                      Id = productBundle.Id,
                                                                      BundleProduct = productBundle.BundledProducts.Select(bp => new
                                                                                                                                 {
                                                                                                                                     bp.ProductId,
                                                                                                                                     bp.Price,
                                                                                                                                     bp.Quantity,
                                                                                                                                     UserPrices = bp.UserPrices.Where(up => up.UserGroupId == userGroupId)
                                                                                                                                                    .Select(up => new
                                                                                                                                                                  {
                                                                                                                                                                      up.Price,
                                                                                                                                                                  })
                                                                                                                           })
                                                                  }).ToList();

            // The mutation happens inside this final Select, and the trailing ToList keeps the
            // altered objects; enumerating q again would rebuild records with the original prices.
            return q.Select(dto =>
                            {
                                // Only records typed Bundle, that is ProductBundle entities, are
                                // repriced; timing and normal products keep the price resolved
                                // above.
                                if (dto.Type == ProductType.Bundle)
                                {
                                    // A linear search through the bundle list by product id; if no
                                    // entry is found, the record keeps its earlier price.
                                    var productPricing = bundleProductPricing.Where(bp => bp.Id == dto.ProductId).FirstOrDefault();
                                    // Null only if the record has no matching entry in the bundle
                                    // pricing list.
                                    if (productPricing != null)
                                    {
                                        // Because ?? binds looser than *, each item contributes
                                        // its first user-group price as it stands, or otherwise
                                        // Price times Quantity. For example, item A at 2 with
                                        // quantity 3 and no group price adds 6, and item B with a
                                        // group price of 5 adds 5, giving 11. A bundle with no
                                        // items sums to 0 through DefaultIfEmpty. This replaces
                                        // any GroupPrice value set earlier.
                                        dto.Price = productPricing.BundleProduct.Select(pp => pp.UserPrices.Select(up => up.Price).FirstOrDefault() ?? pp.Price * pp.Quantity).DefaultIfEmpty(0).Sum();
                                    }
                                }

                                // Returns the same instance, so the bundle price change is carried
                                // into the result list.
                                return dto;

                            }).ToList();
                            
        }
    }
}
