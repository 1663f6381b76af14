/*
 * Delivers product orders and builds the product list a client orders from. Both delivery methods
 * open a non-proxy database context with an explicit transaction and set IsEventsCached. They read
 * only through projections or no-tracking queries, then attach key-only stubs of orders and order
 * lines and flag just the delivery columns as modified. After that they save, commit and call
 * RaiseEventCache only once the commit has succeeded. The ordering list maps products to client
 * DTOs with group prices and stock state, then reprices each bundle from its component products.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using SharedLib;
using SharedLib;
using SharedLib;
using Gizmo.Server.Exceptions;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using System.Security.Claims;
using Microsoft.OpenApi.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Cors;
using System.Runtime.Loader;
using Microsoft.AspNetCore.Mvc.Versioning;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Mvc.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Localization;
using Microsoft.EntityFrameworkCore;
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Http.Connections;
using System.ComponentModel.DataAnnotations;
using Gizmo.Server.Services.Repositories;
using System.Data;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Caching.Memory;
using Gizmo.Server;
using Gizmo.Server.Services;
using FromBodyAttribute = Microsoft.AspNetCore.Mvc.FromBodyAttribute;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

#nullable enable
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
    public partial class Service : IApplicationExecutablesRepository,
        IProductsRepository, IHostedService,
        IGizmoService, IHostService, IGizmoServiceLog,
        ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider,
        IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete,
        IEventSource, IClientEventMessageProcessorService,  IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        /// <summary>
        /// Marks one order and every one of its lines as delivered in a single transaction. The
        /// Status in the argument does not choose the new state: the order always becomes
        /// DELIVERED, and an order that is already DELIVERED or CANCELED is refused with
        /// OrderStatusException before anything is attached.
        /// </summary>
        public void Update(OrderStatusChangeArg order)
        {
            using (var cx = this.GetDbNonProxyContext())
            using (var tr = cx.Database.BeginTransaction())
                try
                {
                    // RaiseEventCache is called only after tr.Commit, so an exception anywhere
                    // earlier never reaches that call.
                    cx.IsEventsCached = true;
                    var previousStatus = order.Status;
                    var userId = new int?();

                    // One query reads the status, the user and the lines. Because it projects into
                    // an anonymous type, the context tracks no Order or line entities, so the
                    // stubs attached below with the same keys do not collide with tracked
                    // instances.
                    var update = cx.Orders.Where(o => o.Id == order.Id).Select(order => new { 
                        order.Status,
                        order.UserId,
                        OrderLines = order.OrderLines.Select(ol => new
                        {
                            ol.Id,
                            ol.IsDelivered,
                            ol.DeliveredTime,
                            ol.DeliveredQuantity,
                            ol.Quantity
                        })
                    })
                        .SingleOrDefault();
                    // A missing id is passed to ThrowEntityNotfound before any member of the
                    // projection is read.
                    if (update == null)
                        ThrowEntityNotfound<ProductOrder>(order.Id);
                    previousStatus = update.Status;
                    userId = update.UserId;
                    if (update.Status == OrderStatus.DELIVERED)
                        throw new OrderStatusException(OrderStatusExceptionErrorCode.STATUS_DELIVERED);
                    else if (update.Status == OrderStatus.CANCELED)
                        throw new OrderStatusException(OrderStatusExceptionErrorCode.STATUS_CANCELED);

                    // A key-only stub: only the two properties flagged below are written, so
                    // fields left at their defaults here, such as DeliveredTime, are not saved.
                    var updatedOrder = new ProductOrder
                    {
                        Id = order.Id,
                        IsDelivered = true,
                        Status = OrderStatus.DELIVERED
                    };
                    cx.Orders.Attach(updatedOrder);
                    cx.Entry(updatedOrder).Property(x => x.Status).IsModified = true;
                    cx.Entry(updatedOrder).Property(x => x.IsDelivered).IsModified = true;
                    // ToList gives a List so ForEach can be used. For example, a line with
                    // Quantity 3, DeliveredQuantity 1 and no DeliveredTime is saved with
                    // DeliveredQuantity 3 and the current local time, while a line that already
                    // has a DeliveredTime keeps it.
                    update.OrderLines.ToList().ForEach(ol =>
                    {
                        var olUpdate = new ProductOL()
                        {
                            Id = ol.Id,
                            IsDelivered = true,
                            DeliveredQuantity = ol.Quantity,
                            DeliveredTime = ol.DeliveredTime ?? DateTime.Now
                        };
                        cx.OrderLines.Attach(olUpdate);

                        cx.Entry(olUpdate).Property(e => e.IsDelivered).IsModified = true;
                        cx.Entry(olUpdate).Property(e => e.DeliveredQuantity).IsModified = true;
                        cx.Entry(olUpdate).Property(e => e.DeliveredTime).IsModified = true;
                    });
                    // Only properties flagged as modified are written for attached stubs, so this
                    // save writes the order's Status and IsDelivered and each line's IsDelivered,
                    // DeliveredQuantity and DeliveredTime, nothing else.
                    cx.SaveChanges();

                    tr.Commit();
                    cx.RaiseEventCache();

                }
                catch
                {
                    // Leaving the using blocks disposes the uncommitted transaction, so none of
                    // the flagged changes persist when any step above throws.
                    throw;
                }
        }

        /// <summary>
        /// Builds the ordering list for a user group and package, then recomputes bundle prices
        /// from the bundle pricing map for the user group and host group.
        /// </summary>
        private List<ClientOrderingProduct> GetClientOrderingProducts(ClientOrderingRequest request)
        {
            // Group price fields win over the product's own fields when present. Stock counts only
            // with the AmountControl flag: a StockAmount of null or 0 gives IsOutOfStock true, 5
            // gives false, and without the flag it is always false.
            var dto = GetClientOrderingProducts(request.UserGroupId, request.PackageId)
                                            .Select(product => new ClientOrderingProduct
                                            {
                                                ProductId = product.Id,
                                                ProductGroupId = product.ProductGroupId,
                                                Name = product.Name,
                                                Description = product.Description,
                                                Award = product.Points,
                                                Price = product?.GroupPrice?.Price ?? product.Price,
                                                PointsPrice = product?.GroupPrice?.PointsPrice ?? product.PointsPrice,
                                                PurchaseOptions = product?.GroupPrice?.PurchaseOptions ?? product.PurchaseOptions,
                                                IsOutOfStock = product.StockOptions.HasFlag(StockOptionType.AmountControl) ? (product.StockAmount ?? 0) <= 0 : false,
                                                ProductImageId = product.ProductImageId,
                                                TaxRate = product.TaxRate,
                                                Type = product.Type,
                                                HasImage = product.HasImage,
                                                IsMemberOnly = product.IsMemberOnly,
                                                CreatedTime = product.CreatedTime
                                            })
                                            .ToList();

            // Pricing is fetched only for the bundle product ids in the list, in one call.
            var bundleProductPricing = GetBundleProductPriceMap(request.UserGroupId,request.HostGroupId, dto.Where(bp=>bp.Type == ProductType.BUNDLE).Select(bp => bp.ProductId));
            foreach (var dtoItem in dto)
            {
                if (dtoItem.Type == ProductType.BUNDLE)
                {
                    // A bundle absent from the map keeps the price mapped above.
                    var bundleProduct = bundleProductPricing.FirstOrDefault(bp => bp.Id == dtoItem.ProductId);
                    if (bundleProduct != null)
                    {
                        // Each component adds its first user price as it stands, or else Price
                        // times Quantity. Example: component A with Price 2, Quantity 3 and no
                        // user price adds 6; component B with user price 4 adds 4; the bundle
                        // price becomes 10.
                        dtoItem.Price = bundleProduct.BundleProduct.Sum(pp =>
                        {
                            // FirstOrDefault gives null when there are no user prices, which
                            // selects the Price times Quantity branch.
                            var userPrice = pp.UserPrices.Select(up => up.Price).FirstOrDefault();
                            if (userPrice == null)
                                return pp.Price * pp.Quantity;
                            return userPrice.Value;
                        });
                    }
                }
            }

            return dto;
        }

        /// <summary>
        /// Delivers whole orders named by any of their lines and returns one OrderDeliveredArgs per
        /// distinct order. All orders are saved in one SaveChanges call inside one transaction, so
        /// either every order in the batch is delivered or none is.
        /// </summary>
        public IEnumerable<OrderDeliveredArgs> DeliverOrderLines(BulkOrderDeliverRequest request)
        {
            var dto = new List<OrderDeliveredArgs>();
            using (var ctx = this.GetDbNonProxyContext())
            using (var tr = ctx.Database.BeginTransaction())
                try
                {
                    ctx.IsEventsCached = true;
                    var processedOrders = new HashSet<int>();
                    // Every requested line delivers its entire order, not only that line. If two
                    // requested lines belong to the same order, that order is handled only once.
                    foreach (var orderLine in request.OrderLines)
                    {
                        // Single throws when a requested line id does not exist, which aborts the
                        // whole batch before anything is saved.
                        var result = ctx.OrderLines.Where(line => line.Id == orderLine.OrderLineId)
                                                    .Select(line => new
                                                    {
                                                        line.ProductOrderId,
                                                        line.ProductOrder.UserId
                                                    })
                                                    .Single();

                        // Skipping repeats also keeps the same line ids from being attached a
                        // second time, which would throw because the context would already track
                        // stubs with those keys.
                        if (!processedOrders.Add(result.ProductOrderId))
                            continue;

                        // The lines are read before this iteration's updates are saved, so the
                        // states carry the delivery that the updates below write.
                        var deliverTime = DateTime.Now;
                        // ToList runs the query at once, so the states are built from the stored
                        // lines. Each one reports its full Quantity and keeps its stored
                        // DeliveredTime if it has one, or else uses this order's deliverTime.
                        dto.Add(new OrderDeliveredArgs(result.UserId, result.ProductOrderId)
                        {
                            IsDelivered = true,
                            DeliverTime = deliverTime,
                            States = ctx.OrderLines.Where(o => o.ProductOrderId == result.ProductOrderId)
                                                .Select(o => new OrderLineState()
                                                {
                                                    IsDelivered = true,
                                                    DeliveredQuantity = o.Quantity,
                                                    DeliverTime = o.DeliveredTime ?? deliverTime,
                                                    OrderLineId = o.Id
                                }).ToList()
                        });

                        // AsNoTracking keeps the loaded lines out of the context so the stubs
                        // below can be attached with the same keys.
                        ctx.OrderLines.Where(line => line.ProductOrderId == result.ProductOrderId)
                            .AsNoTracking()
                            .ToList()
                            .ForEach(line =>
                            {
                                // When the runtime application has an Id and is not a
                                // BackOfficeConfig, that Id becomes the line's RegisterId.
                                // Otherwise the line's stored RegisterId is written back
                                // unchanged, since the property is always flagged as modified.
                                var updateOrderLine = new ProductOL()
                                {
                                    Id = line.Id,
                                    IsDelivered = true,
                                    DeliveredQuantity = line.Quantity,
                                    DeliveredTime = line.DeliveredTime ?? deliverTime,
                                    RegisterId = binding.DAL.Configuration.RuntimeApplication.Id.HasValue &&
                                                 !(binding.DAL.Configuration.RuntimeApplication is BackOfficeConfig) ?
                                                 binding.DAL.Configuration.RuntimeApplication.Id : line.RegisterId
                                };
                                ctx.OrderLines.Attach(updateOrderLine);

                                // Only IsDelivered, DeliveredQuantity, DeliveredTime and RegisterId
                                // are written for each line.
                                ctx.Entry(updateOrderLine).Property(e => e.IsDelivered).IsModified = true;
                                ctx.Entry(updateOrderLine).Property(e => e.DeliveredQuantity).IsModified = true;
                                ctx.Entry(updateOrderLine).Property(e => e.DeliveredTime).IsModified = true;
                                ctx.Entry(updateOrderLine).Property(e => e.RegisterId).IsModified = true;
                            });

                        // Unlike Update, only IsDelivered and DeliveredTime are written for the
                        // order here; its Status column is left as it is.
                        var updateOrder = new ProductOrder()
                        {
                            Id = result.ProductOrderId,
                            IsDelivered = true,
                            DeliveredTime = deliverTime
                        };
                        ctx.Orders.Attach(updateOrder);
                        ctx.Entry(updateOrder).Property(o => o.IsDelivered).IsModified = true;

                        ctx.Entry(updateOrder).Property(o => o.DeliveredTime).IsModified = true;
                    }
                    // One save for every order processed in the loop, followed by the commit;
                    // RaiseEventCache runs only after both succeed.
                    ctx.SaveChanges();
                    tr.Commit();
                    ctx.RaiseEventCache();
                    return dto;
                }
                catch
                {
                    // The transaction is disposed without a commit, so all orders in the batch
                    // stay undelivered when any step throws.
                    throw;
                }
        }
    }
}
