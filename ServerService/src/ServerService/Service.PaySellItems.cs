/*
 * Builds fiscal sell receipts for an invoice and passes them on for creation. PaySellItems loads
 * the invoice and takes the selected cashier. It narrows the cashier's supported tax systems to a
 * chosen set. When the invoice has a payment whose amount exceeds its credit part, it maps one
 * receipt per chosen tax system. The resulting list goes to CreateReceiptsAsync, whose result is
 * returned.
 */
using Gizmo.PointOfService;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Models;
using Gizmo.Server.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;

namespace ServerService
{
#pragma warning disable CS1591
  public partial class Service : IApplicationExecutablesRepository,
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
                              IGizmoDbContextProviderConcrete,
                                IEventSource,
                                  IClientEventMessageProcessorService,
                                    IDatabaseLogService,
                                      IDatabaseTransactionsService
  {
    public async Task<ReceiptGenerateResult> PaySellItems(DefaultDbContext cx, int invoiceId,  CancellationToken ct)
    {
      Invoice invoice = await cx.Invoice.GetById(invoiceId).ConfigureAwait(false);

      FiscalPrinterCashier cashier = GetSelectedCashier();

      FiscalPrinterTaxSystemTypes suppotedTaxes = GetSellReceiptsSuportedTaxSystemType(cashier);
      FiscalPrinterTaxSystemTypes suppotedReceiptTaxSystemTypes = FiscalPrinterTaxSystemTypes.None;
      // The chosen set is used only when this reports success and the set is not None.
      bool ValidTaxSystem = TrySelectValidSellReceiptsTaxSystem(suppotedTaxes, out suppotedReceiptTaxSystemTypes);
      bool anyValue = suppotedReceiptTaxSystemTypes != FiscalPrinterTaxSystemTypes.None;

      var receipts = new List<POSReceipt>();
      // Both entry lists start empty, and the same two instances are passed to every
      // MapToPOSReceipt call.
      var payAllEntries = new List<POSReceiptItemEntry>();
      var payByCreditsEntries = new List<POSReceiptItemEntry>();

      // Each defined enum value whose flags are all set in the chosen set yields one receipt,
      // except AutoSelect and None. The payment test does not depend on the tax entry. For
      // example, Amount 10 with CreditAmount 4 leaves 6 and qualifies, while Amount 10 with
      // CreditAmount 10 leaves 0 and does not.
      if (anyValue)
      foreach (FiscalPrinterTaxSystemTypes taxEntry in Enum.GetValues<FiscalPrinterTaxSystemTypes>())
        if (ValidTaxSystem && suppotedReceiptTaxSystemTypes.HasFlag(taxEntry) &&
          taxEntry != FiscalPrinterTaxSystemTypes.AutoSelect &&
          taxEntry != FiscalPrinterTaxSystemTypes.None &&
          invoice.InvoicePayments.Any(x => x.Amount > 0 && x.Amount - x.CreditAmount > 0)
        ) receipts.Add(MapToPOSReceipt(cashier, invoice, null, taxEntry, payAllEntries, payByCreditsEntries, null, false));

      // This still runs when no receipt was mapped, and is then given an empty list.
      var createReceiptsResult = await receipts.CreateReceiptsAsync();
      return createReceiptsResult;
    }
  }
}
