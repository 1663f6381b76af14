/*
 * Creates an unpaid invoice from an existing product order. It copies the order's totals and
 * leaves the full total and points outstanding, optionally ties the invoice to the current
 * register and shift, builds invoice lines from the order lines and saves. It then links each
 * bundled line to its bundle's invoice line and saves again.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SharedLib;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.Web.Api;

namespace Gizmo.Server.Services.Repositories;

public sealed partial class UserOrdersService : IUserOrdersService
{
    private async Task<DAL.Entities.Invoice> InvoiceCreateFromExistingOrderWithoutPaymentsAsync(ProductOrder order, DefaultDbContext cx, bool ensureShift = true, bool receiptOverride = false, CancellationToken ct = default)
    {
        var invoice = new Invoice
        {
            UserId = order.UserId,
            SubTotal = order.SubTotal,
            TaxTotal = order.Tax,
            Total = order.Total,
            PointsTotal = order.PointsTotal,
            ProductOrder = order,
            Outstanding = order.Total,
            OutstandngPoints = order.PointsTotal
        };

        IEnumerable<InvoiceLine> invoiceLines;

        if (ensureShift)
        {
            // Register and shift are set before the lines are built, and ensureShift is also
            // passed on to line creation.
            var (registerId, userShiftId) = await ServerService.Service.Current.EnsureRegisterAndShiftAsync(cx, ct);
            invoice.ShiftId = userShiftId;
            invoice.RegisterId = registerId;
        }
        invoiceLines = await InvoiceLineCreateAsync(invoice, order.OrderLines, cx, ensureShift, ct);

        invoice.InvoiceLines.UnionWith(invoiceLines);

        cx.Invoices.Add(invoice);

        await cx.SaveChangesAsync(ct);

        var bundleLineIds = order.OrderLines.OfType<ProductOLExtended>()
            .Where(ol => ol.BundleLineId.HasValue);

        // Keyed by order line id. ToDictionary throws if two invoice lines reference the same
        // order line, and the lookups below throw if a bundled order line or its bundle has no
        // matching invoice line.
        var invoiceLinesLookup = invoice.InvoiceLines
            .OfType<IOrderLineReference>()
            .ToDictionary(il => il.OrderLineId, il => il);

        foreach (var bundleLine in bundleLineIds)
        {
            var lineRef = invoiceLinesLookup[bundleLine.Id];
            // Only extended invoice lines take a bundle link. The "as" cast leaves BundleLine null
            // when the bundle's invoice line is not a product line.
            if (lineRef is InvoiceLineExtended e)
                e.BundleLine = invoiceLinesLookup[bundleLine.BundleLineId.Value] as InvoiceLineProduct;
        }

        await cx.SaveChangesAsync(ct);

        return invoice;
    }
}
