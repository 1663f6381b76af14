using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using Serilog;
using SharedLib;
using System.ComponentModel.Composition;
using System.Data;
using System.Net.NetworkInformation;


namespace ServerService
{
  public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, Gizmo.Server.Services.Repositories.IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
  {
    public ProductOrderInfo ProductOrderInfoGetById(int entityId)
    {
      // Returns the first match from the filtered lookup, or null when no order has this id.
      return this.ProductOrderInfoGet(entityId: entityId).FirstOrDefault();
    }

    public void ProductOrderLineUpdateState(IEnumerable<OrderLineState> orderLines)
    {
      // A null argument is treated as an empty batch, so both saves run with nothing to write and
      // no events are scheduled.
      orderLines ??= Enumerable.Empty<OrderLineState>();

      // One timestamp is taken for the whole batch, so every line and order updated here gets the
      // same delivered time.
      var deliveredTime = InternalDate.Now;

      var db = GetDbNonProxyContext();

      try
      {
        // we dont need the save preprocessing and dectecting changes chekers here
        db.ChangeTracker.AutoDetectChangesEnabled = false;

        foreach (var order in orderLines)
        {
          // untracked
          var orderln = new ProductOL
          {
            Id = order.OrderLineId,
            IsDelivered = order.IsDelivered,
            DeliveredQuantity = order.DeliveredQuantity,
            DeliveredTime = deliveredTime,
          };

          // untracked, and marked Modified, Isover fits when we marked as modified only subset of the modifiable entity properties 
          // (for untracked entity) at the nessesary place we need the context version
          // (Entry that returns new, does not return cached entry)
          db.OrderLines.Attach(orderln);
          // Only these three columns are written; other columns of the attached stub keep their
          // stored values.
          db.Entry(orderln).Property(e => e.IsDelivered).IsModified = true;
          db.Entry(orderln).Property(e => e.DeliveredTime).IsModified = true;
          db.Entry(orderln).Property(e => e.DeliveredQuantity).IsModified = true;
        }

        db.ChangeTracker.DetectChanges();

        db.SaveChanges();

        // Duplicate order/user pairs collapse so each order is recomputed and scheduled once,
        // however many of its lines were in the batch.
        var deliveredIds = orderLines
          .SelectMany(e => new[] { new { e.ProductOrderId, e.UserId } })
          .Distinct()
          .ToList();

        foreach (var order in deliveredIds)
        {
          // This query runs after the first save, so it sees the line states just written.
          var dontHaveDeliverredOrderLines = !db.OrderLines
            .Where(ol => ol.ProductOrderId == order.ProductOrderId)
            .AsQueryable()
            .Where(ol => !ol.IsDelivered)
            .Any();

          // untracked new entity, but with the same ID as an database entity, marked as modified,
                    var orderEntity = new ProductOrder(){
                      Id = order.ProductOrderId,
                      UserId = order.UserId,
                      IsDelivered = dontHaveDeliverredOrderLines,
                    };

          // untracked, and marked Modified, Isover fits when we marked as modified only subset of the modifiable entity properties 
          // (for untracked entity) at the nessesary place we need the context version
          // (Entry that returns new, does not return cached entry)
          db.Orders.Attach(orderEntity);

          // An order with any undelivered line left has its delivered time cleared, so marking a
          // line undelivered reopens the order.
          if (!dontHaveDeliverredOrderLines)
          {
            orderEntity.DeliveredTime = null;
          }
          else
          {
            // we agree to save date in the provider local time, and not to save date in UTC
            orderEntity.DeliveredTime = deliveredTime;
          }


          db.Entry(orderEntity).Property(e => e.DeliveredTime).IsModified = true;
          db.Entry(orderEntity).Property(e => e.IsDelivered).IsModified = true;
        }

        // The line updates and the order updates are saved separately; a failure in the second
        // save leaves the first one committed.
        db.ChangeTracker.DetectChanges();
        db.SaveChanges();

        var delivredOrderIdsToPostSave = deliveredIds.Select(e => new OrderDeliveredArgs
        {
          UserId = e.UserId,
          OrderId = e.ProductOrderId,
        })
        .ToList();

        foreach (var order in delivredOrderIdsToPostSave)
        {
          // Events are scheduled only after both saves succeed, so an exception above schedules
          // none.
          ScheduleManagerEvent(order);
        }


      }
      finally
      {
        // The context is disposed even when a save throws.
        db?.Dispose();
      }
    }
  }
}
