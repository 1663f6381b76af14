/*
 * Builds an invoice document for one refund record and returns it as Base64 text. GetInvoice picks
 * a culture from the country in the client license information. It then asks GetInvoiceData for
 * the report data, fills an InvoicePDFDocumentData with it and encodes the printed bytes.
 * GetInvoiceData reads the refund row with its issuing user, customer and cash register, plus the
 * payments of the refund's session, the payments listed in its refund_lines and the refund
 * products. It totals and groups these into an InvoiceReportData.
 */
using Gizmo.DAL.Contexts;
using Gizmo.Server.Services;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.ComponentModel.Composition;
using Gizmo.Web.Api.Models;
using System.Net.Sockets;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Authentication.Cookies;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using Microsoft.Extensions.Caching.Memory;
using System.Linq;
using ServerService.Reporting.Reports.Financial;
using System;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service :  IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, Gizmo.DAL.IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, Gizmo.DAL.IDBRepository, Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService,
        Gizmo.Server.Services.Repositories.IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        /// <summary>
        /// The filter's InvoiceId is passed on as the refund id, so each invoice is keyed by a
        /// refund record.
        /// </summary>
        public async Task<InvoiceReportDTO> GetInvoice(InvoiceReportFilterDTO filters)
        {
            string culture;
            using (var db = NewDBContext(false))
            {
                // The culture depends only on the Country of the license information. The refund's
                // own data plays no part in it.
                var licenseInfo = await GetClientLicenseInformations(due: "1");

                culture = ServerService.Reporting.ReportsUtils.GetCulture(licenseInfo.Country);
            }

            var rep = await GetInvoiceData(filters.InvoiceId);

            // The culture chosen above is handed to the document when it is created, before any
            // data is filled in.
            var printDocumentData = new ServerService.Reporting.Reports.Financial.InvoicePDFDocumentData(culture);

            // Fill copies the report data into the document. It must run before Print, whose bytes
            // are encoded below.
            rep.Fill(printDocumentData);

            var result = new InvoiceReportDTO();

            // Print yields bytes, and Base64 lets the binary document travel in a string property:
            // every three bytes become four characters.
            result.Content = System.Convert.ToBase64String(printDocumentData.Print());

            return result;

        }

        /// <summary>
        /// All queries for the refund run on this one context. First comes the main row, then, for
        /// that row, the session payments and the refund_lines payments. Product lines come from
        /// GetRefundProducts.
        /// </summary>
        private async Task<ServerService.Reporting.Reports.Financial.InvoiceReportData> GetInvoiceData(int idRefund)
        {
            using (var dc = NewDBContext(false))
            {
                // Product lines are fetched before the refund row. They are mapped to
                // SoldProductDTO at the end, with both Amount and Total set from Total.
                var refundProducts = await this.GetRefundProducts(idRefund);

                // The issued-by user is the user signed in at the refund's host. Those joins are
                // inner, so a refund whose host or signed-in user is missing yields no row.
                // Customer, customer user and cash register are left joins and may be null, which
                // is why their ids are read as nullable ints. First and last names are joined with
                // a space, and || gives null if either part is null.
                var refundRow = await dc.ExecuteReaderAsync(@$"select r.id, r.ref_date, idu.ID, (idu.first_name || ' ' || idu.last_name) as issued_by_user_name, cu.id, (cu.first_name || ' ' || cu.last_name) as customer_user_name, ch.id as cash_register_id, r.grandtotal, r.processing_end_date, r.is_fiscal, r.idsession, r.comment, r.refund_lines
                                    from public.refund r 
                                    inner join public.hosts ih on ih.id_host = r.idhost
                                    inner join public.users idu on idu.id = ih.id_active_user_signin 
                                    left outer join public.costumer c on c.id = r.id_customer
                                    left outer join public.users cu on cu.id = c.id_user
                                    left outer join public.Cash_Register ch on ch.id = r.idcashregister
                                    where r.idrefund=@idrefund_p ", new
                {
                    idrefund_p = idRefund,
                });

                // Each refund row starts two more queries on the same context: one for every
                // payment of the refund's session, one for the payments listed in refund_lines.
                // The columns id1 and id2 are the names the reader gives the repeated id
                // columns: issued-by user and customer user. The cash register id is aliased.
                var refundRowData =
                    await refundRow
                    .ToDynamicListAsync(async x =>
                    new
                    {
                        id = (int)x.id,
                        ref_date = (DateTime)x.ref_date,
                        issued_by_user_id = (int)x.id1,
                        issued_by_user_name = (string)x.issued_by_user_name,
                        customer_user_id = (int?)x.id2,
                        customer_user_name = (string)x.customer_user_name,
                        cash_register_id = (int?)x.cash_register_id,
                        grandtotal = (decimal)x.grandtotal,
                        processing_end_date = (DateTime)x.processing_end_date,
                        is_fiscal = (bool)x.is_fiscal,
                        idsession = (int)x.idsession,
                        comment = (string)x.comment,
                        payments = await dc.ExecuteReaderAsync(@"SELECT p.id, p.amount, p.media_type
                                   from public.payment p 
                                   where p.idsession=@idsession;", new
                        {
                            idsession = (int)x.idsession,
                        }).ToDynamicListAsync(async y => await new ValueTask<Reporting.InvoicePaymentDTO>(new Reporting.InvoicePaymentDTO()
                        {
                            Id = (int)y.id,
                            Amount = (decimal)y.amount,
                            MediaType = (string)y.media_type,
                        })),
                        refunds = (x.refund_lines == null || ((int[])x.refund_lines).Length == 0) ? new List<Reporting.RefundDTO>() :
                                  (await dc.ExecuteReaderAsync(@"
                                    SELECT p.id, p.amount, p.media_type
                                    from public.payment p 
                                    where p.id = ANY(@refund_lines);

                                   ", new
                                   {
                                       refund_lines = (x.refund_lines as int[]),
                                   }).ToDynamicListAsync(async y => await new ValueTask<Reporting.RefundDTO>(new Reporting.RefundDTO()
                                   {
                                       Id = ((int)y.id),
                                       Amount = ((decimal)y.amount),
                                       MediaType = (string)y.media_type,
                                   }))),
                    });


                // Only the first row is used, since the query filters by a single idrefund. If
                // nothing matches, the list is empty and indexing it fails.
                var refundRowResult = refundRowData[0];
                // These are every payment of the refund's session, not only those tied to this
                // refund.
                var paymentRows = refundRowResult.payments;
                // A null or empty refund_lines array gave an empty list here without running the
                // second query.
                var refundPaymentRows = refundRowResult.refunds;

                // Amount and AmountReceived are both the sum of the session payments, and
                // RefundedAmount is the sum of the refund_lines payments. The media-type
                // dictionaries hold per-type sums: payments of 10 cash, 5 card and 3 cash give
                // Amount 18 and {cash: 13, card: 5}. ToDictionary rejects a null key, so every
                // media type must be non-null. Both resolvers return names already read, without
                // further queries.
                return new
                     Reporting.Reports.Financial.InvoiceReportData(idRefund)
                {
                    AmountReceived = paymentRows.Sum(x => x.Amount),
                    Amount = paymentRows.Sum(x => x.Amount),
                    RefundedAmount = refundPaymentRows.Sum(x => x.Amount),
                    PaymentMediaTypes = paymentRows.GroupBy(x => x.MediaType).Select(x => new
                    {
                        mediaType = x.Key,
                        total = x.Sum(x => x.Amount),
                    }).ToDictionary(x => x.mediaType, x => x.total),
                    RefundPaymentMediaTypes = refundPaymentRows.GroupBy(x => x.MediaType).Select(x => new
                    {
                        mediaType = x.Key,
                        total = x.Sum(x => x.Amount),
                    }).ToDictionary(x => x.mediaType, x => x.total),
                    Products = refundProducts.Select(x => new Reporting.SoldProductDTO()
                    {
                        Amount = x.Total,
                        ProductName = x.ProductName,
                        AmountPerProduct = x.AmountPerProduct,
                        Total = x.Total,
                        Quantity = x.Quantity,
                        IsRefunded = x.IsRefunded,
                    }).ToList(),
                    ReferenceDate = refundRowResult.ref_date,
                    CustomerUserResolver = async () => refundRowResult.customer_user_name,
                    CashRegisterId = refundRowResult.cash_register_id,
                    ProcessingEndDate = refundRowResult.processing_end_date,
                    IsFiscal = refundRowResult.is_fiscal,
                    IssuedByResolver = async () => refundRowResult.issued_by_user_name,
                    IdSession = refundRowResult.idsession,
                    Comment = refundRowResult.comment,
                };
            }
        }
    }
}
