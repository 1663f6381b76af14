/*
 * Serves invoice records over a versioned HTTP API: it lists them with optional filters and
 * paging, fetches one by id, and voids one with or without a refund method. Each action opens its
 * own database context, builds an invoice query, and hands it to one shared helper that projects
 * rows into InvoiceInfo results. The void actions call the service first, then read the invoice
 * back so the response shows its state after the void.
 */
using Gizmo.DAL.Entities;
using Gizmo.Server.Web.Api;
using Gizmo.Server.Web.Api.Controllers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ServerService.Web.Api.Controllers.Models;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService.Web.Api.Controllers
{

    [ApiVersion("1.0")]
    public class InvoicesController : SecuredControllerWithServiceBase
    {
        public InvoicesController(Service service)
            : base(service)
        {

        }


        [HttpGet]
        public async Task<ActionResult<IEnumerable<InvoiceInfo>>>
            GetAsync(int? userId, SharedLib.InvoiceStatus? status, System.DateTime? start, System.DateTime? end, bool? isVoided, int? max, int? skip)
        {
            using (var cx = Service.GetDbNonProxyContext())
            {
                // Ordering by Id before any filter or paging keeps Skip and Take stable across
                // calls, so pages neither overlap nor leave gaps.
                IQueryable<Gizmo.DAL.Entities.Invoice> query = cx.Invoices.AsQueryable().OrderBy(invoice => invoice.Id);
                if (userId != null) {
                    // The user id is checked against user members before filtering, so an unknown
                    // user is handled by DemandFindAsync rather than simply yielding an empty
                    // list.
                    await cx.DemandFindAsync<Gizmo.DAL.Entities.UserMember>(userId.Value);
                    query = query.Where(invoice => invoice.UserId == userId);
                }
                if (status != null)
                    query = query.Where(invoice => (SharedLib.InvoiceStatus)invoice.Status == status);
                // Both date bounds are inclusive, and every supplied filter narrows the same
                // query, so they combine as AND.
                if (start != null)
                    query = query.Where(invoice => invoice.CreatedTime >= start);
                if (end != null)
                    query = query.Where(invoice => invoice.CreatedTime <= end);
                if (isVoided != null)
                    query = query.Where(invoice => invoice.IsVoided == isVoided);


                // Skip runs before Take, so skip=20 with max=10 returns the 21st to 30th invoices
                // by Id.
                if (skip != null)
                    query = query.Skip(skip.Value);
                if (max != null)
                    query = query.Take(max.Value);
                return (await InvoiceQuery(query));
            }
        }

        [Route("{invoiceId}")]
        [HttpGet]
        public async Task<ActionResult<InvoiceInfo>> GetByIdAsync(int invoiceId)
        {
            using (var cx = Service.GetDbNonProxyContext())
            {
                // The existence check runs before the projection, so the projected list holds at
                // most one row.
                await cx.DemandFindAsync<Gizmo.DAL.Entities.Invoice>(invoiceId);
                var query = cx.Invoices.Where(invoice => invoice.Id == invoiceId)
                    .AsQueryable();
                var list = await InvoiceQuery(query);
                return list.SingleOrDefault();
            }
        }

        [Route("void/{invoiceId:int}")]
        [HttpDelete]
        public async Task<ActionResult<InvoiceInfo>> VoidByIdAsync(int invoiceId)
        {
            // A null refund method is passed here, while the other void action forwards the one
            // from the route.
            await Service.InvoiceVoidAsync(invoiceId, null, true);
            // This context is opened after the void has been awaited, so the query reads the
            // invoice as it is after the void.
            using (var cx = Service.GetDbNonProxyContext())
            {
                var query = cx.Invoices.Where(invoice => invoice.Id == invoiceId)
                    .AsQueryable();

                var list = await InvoiceQuery(query);
                return list.SingleOrDefault();
            }

        }

        [Route("void/{invoiceId:int}/{refundMethod:int}")]
        [HttpDelete]
        public async Task<ActionResult<InvoiceInfo>> VoidByIdWithRefundMethodAsync(int invoiceId, int refundMethod)
        {
            await Service.InvoiceVoidAsync(invoiceId, refundMethod, true);
            using (var cx = Service.GetDbNonProxyContext())
            {
                var query = cx.Invoices.Where(invoice => invoice.Id == invoiceId)
                    .AsQueryable();

                var list = await InvoiceQuery(query);
                return list.SingleOrDefault();
            }

        }

        /// <summary>
        /// The projection stays inside Select, so the database returns only these columns; the
        /// caller must await the task before disposing the context behind baseQuery.
        /// </summary>
        private Task<List<InvoiceInfo>> InvoiceQuery(IQueryable<Gizmo.DAL.Entities.Invoice> baseQuery)
        {
            return baseQuery
                .Select(invoice => new InvoiceInfo
                {
                    Id = invoice.Id,
                    UserId = invoice.UserId,
                    IsVoided = invoice.IsVoided,
                    Total = invoice.Total,
                    Outstanding = invoice.Outstanding,
                    OutstandngPoints = invoice.OutstandngPoints,
                    PointsTotal = invoice.PointsTotal,
                    ProductOrderId = invoice.ProductOrderId,
                    RegisterId = invoice.RegisterId,
                    Status = (SharedLib.InvoiceStatus)invoice.Status,
                    ShiftId = invoice.ShiftId,
                    TaxTotal = invoice.TaxTotal,
                    SubTotal = invoice.SubTotal,
                    CreatedById = invoice.CreatedById,
                    CreatedTime = invoice.CreatedTime,
                    ModifiedById = invoice.ModifiedById,
                    ModifiedTime = invoice.ModifiedTime,
                })
                .ToListAsync();
        }




    }
}
