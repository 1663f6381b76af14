/*
 * Maps a server-side order price calculation into the web API's order model, and validates and
 * performs order cancellation. It also creates host-device links and per-user product prices.
 * CalculateOrderAsync delegates the pricing to CalculateOrderPriceClientOperationAsync, then walks
 * the resulting order lines to build one OrderLineModel per line, linking bundled lines to their
 * bundle by temporary id. The cancel and create methods each open their own non-proxy DbContext
 * and check that the referenced rows exist before acting. Failures surface as
 * EntityNotFoundException, OrderStatusException or NonUniqueEntityValueException.
 */
using System;
using SharedLib;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;


namespace ServerService
{
    public partial class Service : IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IDBRepository, IGizmoDbContextProvider, IGizmoDbContextProviderConcrete, IReportsService, IBackupService, ISettingsService, IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Totals come straight from the calculated ProductOrder, and each line is copied into an
        /// OrderLineModel with a generated id.
        /// </summary>
        public async Task<OrderCalculatedModel> CalculateOrderAsync(int? userId, IOrderCalculateOptionsModel calculateOrderOptions)
        {
            Gizmo.DAL.Entities.ProductOrder order = await CalculateOrderPriceClientOperationAsync(userId, calculateOrderOptions);

            OrderCalculatedModel result = new OrderCalculatedModel()
            {
                Total = order.Total,
                PointsTotal = order.PointsTotal,
                TaxTotal = order.Tax,
                SubTotal = order.SubTotal
            };

            List<OrderLineModel> orderLines = new List<OrderLineModel>();
            // This dictionary is never read or written below; linesDictionary alone tracks which
            // ProductOL has a model.
            Dictionary<ProductOL, int> orderLinesIdsDictionary = new Dictionary<ProductOL, int>();
            // Keys are the ProductOL instances themselves, so a model made early for a bundle line
            // is found again when that line's own turn comes.
            Dictionary<ProductOL, OrderLineModel> linesDictionary = new Dictionary<ProductOL, OrderLineModel>();
            // Ids count down from zero, so the models get -1, -2, and so on. For lines A, B, C
            // with no bundles, the ids are -1, -2 and -3.
            int orderLineId = 0;
            foreach (ProductOL productOL in order.OrderLines)
            {
                OrderLineModel orderLine = null;
                // A line already in the dictionary was pre-created as some earlier line's bundle,
                // so it keeps the id it was given then.
                if (!linesDictionary.ContainsKey(productOL))
                {
                    orderLineId--;
                    orderLine = new OrderLineModel() { Id = orderLineId };
                    linesDictionary.Add(productOL, orderLine);
                }
                else
                {
                    orderLine = linesDictionary[productOL];
                }
                if (productOL is ProductOLExtended)
                {
                    ProductOLExtended extendedLine = (ProductOLExtended)productOL;

                    if (extendedLine.BundleLine != null)
                    {
                        // The bundle line must be one of order.OrderLines; if none matches,
                        // bundleLine is null and ContainsKey throws ArgumentNullException.
                        ProductOL bundleLine = order.OrderLines.Where(a => a == extendedLine.BundleLine).FirstOrDefault();

                        // If the bundle line already has a model, its id is reused. For example,
                        // with bundle at -1 and child next, the child gets id -2 and BundleLineId
                        // -1.
                        if (linesDictionary.ContainsKey(bundleLine))
                            orderLine.BundleLineId = linesDictionary[bundleLine].Id;
                        else
                        {
                            // Otherwise its model is made now under a further id, and is filled in
                            // when the bundle line itself comes.
                            orderLineId--;
                            // If the bundle comes after its child, e.g. child is the first line
                            // (-1), the bundle gets -2 here and keeps it when reached later.
                            linesDictionary.Add(bundleLine, new OrderLineModel() { Id = orderLineId });
                            orderLine.BundleLineId = orderLineId;
                        }
                    }
                }


                // These type checks are not exclusive; if a line matches more than one, the last
                // matching check decides LineType.
                if (productOL is ProductOLProduct)
                {
                    ProductOLProduct pol = (ProductOLProduct)productOL;

                    orderLine.LineType = LineType.Product;
                    orderLine.Product = new OrderLineProductModel();
                    orderLine.Product.ProductId = pol.ProductId;
                }

                if (productOL is ProductOLTime)
                {
                    ProductOLTime pol = (ProductOLTime)productOL;

                    orderLine.LineType = LineType.Time;
                    orderLine.TimeProduct = new OrderLineProductModel();
                    // For time lines, the product id comes from ProductTimeId and is stored under
                    // TimeProduct rather than Product.
                    orderLine.TimeProduct.ProductId = pol.ProductTimeId;


                }

                if (productOL is ProductOLTimeFixed)
                {

                    orderLine.LineType = LineType.TimeFixed;


                }


                if (productOL is ProductOLSession)
                {
                    orderLine.LineType = LineType.Session;
                }


                orderLine.PayType = productOL.PayType;
                orderLine.ProductName = productOL.ProductName;
                orderLine.Quantity = productOL.Quantity;
                orderLine.UnitPrice = productOL.UnitPrice;
                orderLine.TaxRate = productOL.TaxRate;
                orderLine.PreTaxTotal = productOL.PreTaxTotal;
                orderLine.TaxTotal = productOL.TaxTotal;
                orderLine.Total = productOL.Total;
                orderLine.UnitPointsPrice = productOL.UnitPointsPrice;
                orderLine.PointsTotal = productOL.PointsTotal;
                // Points maps to the per-unit award and PointsAward to the line's award total.
                orderLine.UnitPointsAward = productOL.Points;
                orderLine.PointsAwardTotal = productOL.PointsAward;
                orderLine.Cost = productOL.Cost;
                orderLine.IsDelivered = productOL.IsDelivered;
                orderLine.DeliveredQuantity = productOL.DeliveredQuantity;


                // Each ProductOL adds its model once, at its own position, so a pre-created bundle
                // model is added only when the bundle line itself is iterated.
                orderLines.Add(orderLine);
            }
            result.OrderLines = orderLines;
            return result;
        }

        /// <summary>
        /// Checks run in a short-lived context that is disposed before ProductOrderCancel is
        /// called. The order's state is therefore read before, and separately from, the
        /// cancellation itself.
        /// </summary>
        public async Task<UpdateResult> CancelOrderAsync(int orderId)
        {
            using (DefaultDbContext gizmoDbContextNonProxy = this.GetDbNonProxyContext())
            {
                // Only status, user id and invoice presence are projected, so the whole order
                // graph is not loaded for the checks.
                var order = await gizmoDbContextNonProxy.Orders.Where(a => a.Id == orderId).Select(a => new { a.Status, UserId = a.UserId, HasInvoice = a.Invoices.Any() }).FirstOrDefaultAsync();

                if (order == null) throw new EntityNotFoundException(orderId, typeof(OrderModel));

                // Completed, cancelled and invoiced orders are each rejected with their own error
                // code; checks run in that order, so a completed invoiced order reports
                // AlreadyCompleted.
                if (order.Status == SharedLib.OrderStatus.Completed)
                    throw new Gizmo.Server.Exceptions.OrderStatusException(Gizmo.Server.Exceptions.OrderStatusExceptionErrorCode.AlreadyCompleted);
                if (order.Status == SharedLib.OrderStatus.Cancelled)
                    throw new Gizmo.Server.Exceptions.OrderStatusException(Gizmo.Server.Exceptions.OrderStatusExceptionErrorCode.AlreadyCancelled);
                if (order.HasInvoice)
                    throw new Gizmo.Server.Exceptions.OrderStatusException(Gizmo.Server.Exceptions.OrderStatusExceptionErrorCode.AlreadyInvoiced);
            }

            ProductOrderCancel(orderId);

            return new UpdateResult();
        }


        /// <summary>
        /// Links a device to a host after both are confirmed to exist. It returns the id of the new
        /// DeviceHost row.
        /// </summary>
        public async Task<CreateResult> HostDeviceCreate(int hostId, DeviceHostModel hostDevice)
        {
            using (DefaultDbContext gizmoDbContextNonProxy = this.GetDbNonProxyContext())
            {
                if (!(await gizmoDbContextNonProxy.Hosts.AnyAsync(a => a.Id == hostId))) throw new EntityNotFoundException(hostId, typeof(Gizmo.Web.Api.Models.HostModel));



                var device = await gizmoDbContextNonProxy.Devices.Where(a => a.Id == hostDevice.DeviceId).FirstOrDefaultAsync();
                if ((device) == null) throw new EntityNotFoundException(hostDevice.DeviceId, typeof(Gizmo.Web.Api.Models.DeviceModel));


                DeviceType deviceType = DeviceType.Video;
                if (device is DeviceHdmi) deviceType = DeviceType.Video;

                // The duplicate check looks for an existing link from this host to an HDMI device,
                // and its result also depends on the integer value of deviceType.
                if (await gizmoDbContextNonProxy.DevicesHosts.AnyAsync(a => a.HostId == hostId && a.Device is DeviceHdmi && (int)deviceType == 0)) throw new NonUniqueEntityValueException(nameof(DeviceHost.HostId), hostId, typeof(Host));





                var deviceHost = gizmoDbContextNonProxy.DevicesHosts.Add(new DeviceHost() { DeviceId = hostDevice.DeviceId, HostId = hostId }).Entity;
                // SaveChangesAsync fills in the generated key, which is read back from the tracked
                // entity for the result.
                await gizmoDbContextNonProxy.SaveChangesAsync();

                return new CreateResult() { Id = deviceHost.Id };
            }
        }

        public async Task<CreateResult> ProductUserPriceCreate(int id, ProductUserPriceModelCreate productUserPrice)
        {
            using (DefaultDbContext gizmoDbContextNonProxy = this.GetDbNonProxyContext())
            {
                var product = await gizmoDbContextNonProxy.Products.Where(a => a.Id == id).FirstOrDefaultAsync();
                if (product == null) throw new EntityNotFoundException(id, typeof(Gizmo.Web.Api.Models.ProductModel));


                // ClientId is optional. The user lookup runs only when it has a value, and a null
                // ClientId is stored as a price with no user.
                if (productUserPrice.ClientId.HasValue)
                {
                    if (!(await gizmoDbContextNonProxy.Users.AnyAsync(a => a.Id == productUserPrice.ClientId.Value))) throw new EntityNotFoundException(productUserPrice.ClientId, typeof(Gizmo.Web.Api.Models.ClientModel));
                }

                // No check for an existing price for the same product and user is made before
                // adding.
                var productUserPriceEntity = gizmoDbContextNonProxy.ProductUserPrices.Add(new ProductUserPrice() { ProductId = id, UserId = productUserPrice.ClientId, Price = productUserPrice.Price }).Entity;
                await gizmoDbContextNonProxy.SaveChangesAsync();

                return new CreateResult() { Id = productUserPriceEntity.Id };
            }
        }
    }
}
