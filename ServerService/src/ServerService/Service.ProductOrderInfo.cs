/*
 * Reads unfinished product orders from the database and returns them as ProductOrderInfo records
 * with their order lines and first invoice. The query starts from all orders and can be narrowed
 * to one id. It then drops completed and canceled orders, and orders whose invoices are voided or
 * have voids. The rows are projected, loaded with ToList, and then mapped in memory to the result
 * types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Gizmo.DAL.Entities;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using ServerService.Services;
using Serilog;
using SharedLib;

namespace ServerService
{
    using Gizmo.DAL;
    using GizmoDAL = Gizmo.DAL.Contexts;

    public partial class Service :
    IApplicationExecutablesRepository,
    IProductsRepository,
    IHostedService,
    IGizmoService,
    IHostService,
    IGizmoServiceLog,
    ILicenseManagmentService,
    IConfigurableService,
    IUserService,
    IGizmoDbContextProvider,
    IReportsService,
    IBackupService,
    ISettingsService,
    IDBRepository,
    GizmoDAL.IGizmoDbContextProviderConcrete,
    Gizmo.Server.Services.Repositories.IEventSource,
    Gizmo.Server.Services.IClientEventMessageProcessorService,
    Gizmo.Server.Services.Repositories.IDatabaseLogService,
    Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        public IEnumerable<ProductOrderInfo> ProductOrderInfoGet(int? entityId = null)
        {
            // The context is disposed when the method returns, so every database work has to
            // finish before then.
            using var dBContext = GetDbNonProxyContext();

            // Starting from an IQueryable lets the optional id filter and the status filters
            // combine into a single query.
            var ordersFiltered = dBContext.Orders.AsQueryable();


            // A null id returns every open order; a given id yields at most one order, or none if
            // that order is completed, canceled or voided.
            if (entityId is not null)
            {
                ordersFiltered = ordersFiltered.Where(order => order.Id == entityId);
            }

            // Only the first invoice's id, status, total and outstanding amount are kept, and
            // InvoiceInfo is null for an order with no invoice. Time lines are marked TIME and all
            // other lines PRODUCT. BundleLineId comes from the ProductOLProduct cast and has no
            // value for lines of other types. When there is no invoice, Outstanding falls back to
            // the order total, so an uninvoiced order with Total 10 reports Outstanding 10.
            var orders = ordersFiltered
                .Where(order => order.Status != OrderStatus.Completed && order.Status != OrderStatus.Canceled)
                .Where(order => !order.Invoices.Any(invoice => invoice.IsVoided) && !order.Invoices.Any(invoice => invoice.Voids.Any()))
                .Select(order => new
                {
                    order.Id,
                    order.UserId,
                    order.Total,
                    order.HostId,
                    order.CreatedTime,
                    order.Status,
                    order.IsDelivered,
                    order.PreferedPaymentMethodId,
                    order.UserNote,
                    InvoiceInfo = order.Invoices.Select(invoice => new { invoice.Id, invoice.Status, invoice.Total, invoice.Outstanding }).FirstOrDefault(),
                    Products = order.OrderLines.Select(ol => new
                    {
                        ol.Id,
                        ol.ProductName,
                        ol.Quantity,
                        ol.IsDelivered,
                        ol.DeliveredQuantity,
                        Type = ol is ProductOLTime ? ProductType.TIME : ProductType.PRODUCT,
                        BundleLineId = (ol as ProductOLProduct).BundleLineId,
                        ol.PayType
                    })
                })
                .ToList()
                .Select(order => new ProductOrderInfo
                {
                    ProductOrderId = order.Id,
                    UserId = order.UserId,
                    OrderHostId = order.HostId,
                    CreatedTime = order.CreatedTime,
                    InvoiceId = order.InvoiceInfo?.Id,
                    Total = order.Total,
                    Outstanding = order.InvoiceInfo?.Outstanding ?? order.Total,
                    Status = order.Status,
                    IsDelivered = order.IsDelivered,
                    InvoiceStatus = order.InvoiceInfo?.Status,
                    PreferedPaymentMethodId = order.PreferedPaymentMethodId,
                    UserNote = order.UserNote,
                    Products = order.Products.Select(product => new ProductOrderInfoProduct
                    {
                        OrderLineId = product.Id,
                        IsDelivered = product.IsDelivered,
                        Name = product.ProductName,
                        Quantity = product.Quantity,
                        DeliveredQuantity = product.DeliveredQuantity,
                        Type = product.Type,
                        BundleLineId = product.BundleLineId,
                        PayType = product.PayType,
                    })
                });
            // The returned sequence maps lazily over the list that is already loaded, so
            // enumerating it after the context is disposed does not go back to the database.
            return orders;
        }
    }
}
