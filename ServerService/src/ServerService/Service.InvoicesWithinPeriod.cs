/*
 * Reads the invoice lines whose invoice was created in a given time window, optionally narrowed to
 * one operator and one register, and turns each into a reporting row. The line's subtype sets the
 * type flags. Separate lookups by line id fill in the bundle flags and the product id.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService;

public partial class Service
{
    /// <summary>
    /// Get Invoice Line
    /// </summary>
    /// <returns></returns>
    public async Task<List<ServerService.Reporting.InvoiceLineDTO>> GetInvoicesWithinPeriodAsync(DateTime dateFrom, DateTime dateTo, int? operatorId = null, int? registerId = null)
    {
        // The await stays inside the using block so the list is fully loaded before the context is
        // disposed; returning the task without awaiting would run the query on a disposed context.
        using (var cx = GetDbNonProxyContext())
        {
            // The window is half-open: from midnight to the next midnight covers one day, and a
            // line stamped exactly at the next midnight is excluded. A null operatorId or
            // registerId skips that filter. Time lines take ProductTimeId from InvoiceLineTime and
            // other lines take ProductId from InvoiceLineProduct. A line found in neither gets the
            // default from FirstOrDefault.
            return await cx.InvoiceLines
            .Where(invoiceLines => invoiceLines.Invoice.CreatedTime >= dateFrom && invoiceLines.Invoice.CreatedTime < dateTo &&
                                   (!operatorId.HasValue || invoiceLines.Invoice.CreatedById == operatorId) && (!registerId.HasValue || (invoiceLines.RegisterId == registerId)))
            .Select(invoiceLines => new ServerService.Reporting.InvoiceLineDTO
            {
                InvoiceLineId = invoiceLines.Id,
                IsVoided = invoiceLines.Invoice.IsVoided,
                IsTimeOffer = invoiceLines is InvoiceLineTime,
                IsFixedTime = invoiceLines is InvoiceLineTimeFixed,
                IsSession = invoiceLines is InvoiceLineSession,
                IsProduct = invoiceLines is InvoiceLineProduct,
                IsBundle = cx.InvoiceLineProduct.Where(a => a.Id == invoiceLines.Id &&
                                                            a.Product is ProductBundle).Count() > 0 ? true : false,
                IsInBundle = cx.InvoiceLinesExtended.Where(a =>
                                                                         a.Id == invoiceLines.Id
                                                                         && a.BundleLineId.HasValue).Count() > 0 ? true : false,
                ProductId = invoiceLines is InvoiceLineTime ? cx.InvoiceLineTime.Where(a => a.Id == invoiceLines.Id)
                                                                                .Select(a => a.ProductTimeId).FirstOrDefault()
                                                                           : cx.InvoiceLineProduct.Where(a => a.Id == invoiceLines.Id)
                                                                                .Select(a => a.ProductId).FirstOrDefault(),
                ProductName = invoiceLines.ProductName,
                UnitPrice = invoiceLines.UnitPrice,
                UnitCost = invoiceLines.UnitCost,
                TotalCost = invoiceLines.Cost,
                Quantity = invoiceLines.Quantity,
                Value = invoiceLines.Total,
                TaxRate = invoiceLines.TaxRate,
                Tax = invoiceLines.TaxTotal,
                UserGroupName = invoiceLines.User.UserGroup.Name,
                OperatorId = invoiceLines.Invoice.CreatedById,
                ShiftId = invoiceLines.Invoice.ShiftId
            }).ToListAsync();
        }
    }

}
