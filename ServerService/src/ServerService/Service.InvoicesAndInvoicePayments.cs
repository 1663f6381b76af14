/*
 * Serves invoice and invoice-payment reads and commands, mapping EF Core entities to API models.
 * The list methods narrow an IQueryable with whichever filter values are set, pass it to
 * Pagination.PaginateAsync, map the entities on the returned page and copy the page's cursors. The
 * single-item reads throw EntityNotFoundException when nothing matches. Invoice reads can expand
 * payments and refunds through Expand option names. Refunds may only be expanded together with
 * payments. Each payment's Payment reference is loaded after the invoices are fetched, and refunds
 * are read in one separate query before InvoiceEntityToDTO assembles each model.
 */
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using MessagePack;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;
using SharedLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.Loader;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Serilog.Core;
using DbContext = Gizmo.DAL.Contexts.DefaultDbContext;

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
    public partial class Service :  IApplicationExecutablesRepository,IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource ,IClientEventMessageProcessorService,
        IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Expand option names, compared case-insensitively with each filter.Expand entry, so
        /// "invoicepayments" and "InvoicePayments" both turn on payment expansion.
        /// </summary>
        private const string EXPAND_OPTION_PAYMENTS = "InvoicePayments";
                private const string EXPAND_OPTION_REFUNDS = "InvoiceRefunds";
        /// <summary>
        /// Every filter is optional and the set ones are combined with AND, so a filter with no
        /// values pages through all invoice payments. The Payment navigation is eagerly loaded with
        /// each row.
        /// </summary>
        public async Task<PagedList<InvoicePaymentModel>> GetInvoicePaymentsAsync(InvoicePaymentsFilter filter)
        {
            using DbContext cx = GetDbNonProxyContext();

            IQueryable<InvoicePayment> query = cx.InvoicePayments
                .Include(a => a.Payment)
                .AsQueryable();

            // DateFrom and DateTo are both inclusive bounds on CreatedTime; a DateFrom later than
            // DateTo yields an empty page rather than an error.
            if (filter.DateFrom.HasValue)
            {
                query = query
                    .Where(a =>
                        a.CreatedTime >= filter.DateFrom.Value
                    );
            }

            if (filter.DateTo.HasValue)
            {
                query = query
                    .Where(a =>
                        a.CreatedTime <=
                        filter.DateTo.Value
                    );
            }

            if (filter.InvoiceId.HasValue)
            {
                query = query
                    .Where(a => a.InvoiceId == filter.InvoiceId.Value);
            }

            if (filter.UserId.HasValue)
            {
                query = query
                    .Where(a => a.UserId == filter.UserId.Value);
            }

            // Pagination works on entities and returns one page plus its cursors; only that page
            // is mapped below.
            PagedList<InvoicePayment> result = await Pagination.PaginateAsync<InvoicePayment, InvoicePaymentModel>(query, filter);

            List<InvoicePaymentModel> dtos = new List<InvoicePaymentModel>();

            foreach (InvoicePayment entity in result.Data)
            {
                dtos.Add(InvoicePaymentEntityToDTO(entity));
            }

            // The cursors come from the entity page unchanged, so a client can keep paging with
            // them even though the data items are models.
            return new PagedList<InvoicePaymentModel>(dtos) { PrevCursor = result.PrevCursor, NextCursor = result.NextCursor };
        }

        /// <summary>
        /// Looks up one payment by primary key. Unlike the list query, this query does not include
        /// the Payment navigation.
        /// </summary>
        public async Task<InvoicePaymentModel> GetInvoicePaymentByIdAsync(int id)
        {
            using DbContext cx = GetDbNonProxyContext();

            IQueryable<InvoicePayment> query =
                cx.InvoicePayments
                .Where(a => a.Id == id);

            // The negated type pattern is true for a null result, so a missing id throws, and
            // otherwise it binds the found entity to result.
            if (await query.FirstOrDefaultAsync() is not InvoicePayment result)
            {
                throw new EntityNotFoundException(id, typeof(InvoicePaymentModel));
            }

            return InvoicePaymentEntityToDTO(result);
        }

        /// <summary>
        /// The checks run in a fixed order and the first failing one decides the exception: the
        /// invoice exists, it is not voided, it is not closed, the amount is above zero, the
        /// payment method exists, and the method is not deleted. For example, an amount of 0 on a
        /// voided invoice reports InvoiceIsVoided, not an invalid amount.
        /// </summary>
        public async Task<CreateResult> CreateInvoicePaymentAsync(InvoicePaymentModelCreate userInvoicePayment)
        {
            InvoicePayment? created;

            // This context serves only the validation reads and is disposed before the payment is
            // created.
            using (DbContext cx = GetDbNonProxyContext())
            {
                Invoice invoice =
                    await cx.Invoices.Where(a => a.Id == userInvoicePayment.InvoiceId).FirstOrDefaultAsync()
                    ?? throw new EntityNotFoundException(userInvoicePayment.InvoiceId, typeof(InvoiceModel));

                if (invoice.IsVoided)
                {
                    throw new InvoiceException(InvoiceExceptionErrorCode.InvoiceIsVoided);
                }

                if (invoice.Status == InvoiceStatus.Closed)
                {
                    throw new InvoiceException(InvoiceExceptionErrorCode.InvoiceIsClosed);
                }

                // Zero and negative amounts are rejected. AmountReceived is not checked here and
                // is passed on as given.
                if (userInvoicePayment.Amount <= 0)
                {
                    throw new InvoicePaymentExcpetion(InvoicePaymentExceptionErrorCode.PaymentAmountIsInvalid, userInvoicePayment.PaymentMethodId);
                }

                PaymentMethod paymentMethodEntity =
                    await cx.PaymentMethods
                    .Where(a => a.Id == userInvoicePayment.PaymentMethodId)
                    .FirstOrDefaultAsync()
                    ?? throw new EntityNotFoundException(userInvoicePayment.PaymentMethodId, typeof(PaymentMethodModel));

                if (paymentMethodEntity.IsDeleted)
                {
                    throw new PaymentException(PaymentExceptionErrorCode.PaymentMethodIsDeleted, userInvoicePayment.PaymentMethodId);
                }
            }

            // The record is created by the InvoicePayment helper after the validation context has
            // been disposed, with the invoice id, amount, amount received and payment method id
            // from the request.
            created = InvoicePayment(userInvoicePayment.InvoiceId, userInvoicePayment.Amount, userInvoicePayment.AmountReceived, userInvoicePayment.PaymentMethodId);

            // The returned id is the InvoicePayment's own Id, not the PaymentId of the created
            // record.
            return new CreateResult() { Id = created.Id }; ;
        }

        /// <summary>
        /// Expects InvoiceLines to be loaded. When includePayments is true, it also expects
        /// InvoicePayments and each payment's Payment reference to be loaded, because Payment's
        /// fields are read directly. Refunds are matched to this invoice by InvoiceId, so one list
        /// covering many invoices can be passed in for every call.
        /// </summary>
        InvoiceModel InvoiceEntityToDTO(Invoice invoice, bool includePayments, bool includeRefunds, IEnumerable<RefundInvoicePayment>? refunds)
        {
            InvoiceModel invoiceModel = new InvoiceModel()
            {
                Id = invoice.Id,
                Date = invoice.CreatedTime,
                OrderId = invoice.ProductOrderId,
                UserId = invoice.UserId,
                Status = invoice.Status,
                SubTotal = invoice.SubTotal,
                TaxTotal = invoice.TaxTotal,
                Total = invoice.Total,
                Outstanding = invoice.Outstanding,
                PointsTotal = invoice.PointsTotal,
                OutstandingPoints = invoice.OutstandngPoints,
                OperatorId = invoice.CreatedById,
                ShiftId = invoice.ShiftId,
                RegisterId = invoice.RegisterId,
                IsVoided = invoice.IsVoided
            };

            List<InvoiceModelLine> orderLines = new List<InvoiceModelLine>();

            foreach (InvoiceLine invoiceLine in invoice.InvoiceLines)
            {
                InvoiceModelLine invoiceModelLine = new InvoiceModelLine()
                {
                    Id = invoiceLine.Id,
                };

                // These are separate ifs rather than else-if, so a line that is an instance of
                // more than one of these types gets the LineType of the last matching check. A
                // line that matches none keeps the model's default LineType.
                if (invoiceLine is InvoiceLineExtended extended)
                {
                    invoiceModelLine.BundleLineId = extended.BundleLineId;
                }

                if (invoiceLine is InvoiceLineProduct productLine)
                {
                    invoiceModelLine.LineType = LineType.Product;

                    invoiceModelLine.Product = new OrderLineProductModel()
                    {
                      ProductId = productLine.ProductId
                    };
                }

                // Time lines carry their product id in TimeProduct, not Product.
                if (invoiceLine is InvoiceLineTime timeLine)
                {
                    invoiceModelLine.LineType = LineType.Active;

                    invoiceModelLine.TimeProduct = new OrderLineProductModel()
                    {
                        ProductId = timeLine.ProductTimeId
                    };
                }

                if (invoiceLine is InvoiceLineTimeFixed)
                {
                    invoiceModelLine.LineType = LineType.Fixed;
                }

                if (invoiceLine is InvoiceLineSession)
                {
                    invoiceModelLine.LineType = LineType.Session;
                }

                // These fields are copied for every line, whatever its subtype.
                invoiceModelLine.PayType = invoiceLine.PayType;
                invoiceModelLine.ProductName = invoiceLine.ProductName;
                invoiceModelLine.Quantity = invoiceLine.Quantity;
                invoiceModelLine.UnitPrice = invoiceLine.UnitPrice;
                invoiceModelLine.TaxRate = invoiceLine.TaxRate;
                invoiceModelLine.PreTaxTotal = invoiceLine.PreTaxTotal;
                invoiceModelLine.TaxTotal = invoiceLine.TaxTotal;
                invoiceModelLine.Total = invoiceLine.Total;
                invoiceModelLine.UnitPointsPrice = invoiceLine.UnitPointsPrice;
                invoiceModelLine.PointsTotal = invoiceLine.PointsTotal;
                // The entity's Points and PointsAward map to the per-unit and total award fields
                // respectively.
                invoiceModelLine.UnitPointsAward = invoiceLine.Points;
                invoiceModelLine.PointsAwardTotal = invoiceLine.PointsAward;
                invoiceModelLine.UnitCost = invoiceLine.UnitCost;
                invoiceModelLine.Cost = invoiceLine.Cost;

                orderLines.Add(invoiceModelLine);
            }

            invoiceModel.InvoiceLines = orderLines;

            // Refunds are mapped only inside the payments branch, which matches the callers' rule
            // that refunds cannot be expanded without payments.
            if (includePayments)
            {
                List<InvoicePaymentModel> orderInvoicePayments = invoice.InvoicePayments.Select(a =>
                {
                    return new InvoicePaymentModel()
                    {
                        Id = a.Id,
                        Date = a.CreatedTime,
                        InvoiceId = a.InvoiceId,
                        PaymentMethodId = a.Payment.PaymentMethodId,
                        Amount = a.Payment.Amount,
                        AmountReceived = a.Payment.AmountReceived,
                        OperatorId = a.CreatedById,
                        ShiftId = a.ShiftId,
                        RegisterId = a.RegisterId,
                    };
                }).ToList();

                invoiceModel.InvoicePayments = orderInvoicePayments;

                // When refunds is null, InvoiceRefunds is left unset instead of becoming an empty
                // list.
                if (includeRefunds && refunds != null)
                {
                    invoiceModel.InvoiceRefunds = refunds.Where(a => a.InvoiceId == invoice.Id).Select(a =>
                    {
                        return new InvoiceModelRefund()
                        {
                            Id = a.Id,
                            RefundMethodId = a.RefundMethodId,
                            Amount = a.Amount,
                            Date = a.CreatedTime,
                            OperatorId = a.CreatedById,
                            ShiftId = a.ShiftId,
                            RegisterId = a.RegisterId,
                        };
                    }).ToList();
                }
            }

            return invoiceModel;
        }

        /// <summary>
        /// Same filter-then-paginate flow as the payment list. InvoiceLines are always included,
        /// and payments and refunds only on request.
        /// </summary>
        public async Task<PagedList<InvoiceModel>> GetInvoicesAsync(InvoicesFilter filter)
        {
            // A null Expand turns off both options.
            bool includePayments = filter.Expand is not null && filter.Expand.Any(a => a.Equals(EXPAND_OPTION_PAYMENTS, StringComparison.OrdinalIgnoreCase));
            bool includeRefunds = filter.Expand is not null && filter.Expand.Any(a => a.Equals(EXPAND_OPTION_REFUNDS, StringComparison.OrdinalIgnoreCase));

            // The check runs before any context is opened, so invalid expand options cost no
            // database work.
            if(includeRefunds && !includePayments) { 
                throw new Exception("Cannot expand refunds without payments.");
            }

            using var cx = GetDbNonProxyContext();
            var query = cx.Invoices
                .Include(a => a.InvoiceLines)
                .AsQueryable();

            if (includePayments)
            {
                query = query
                    .Include(a => a.InvoicePayments);
            };

            if (filter.DateFrom.HasValue)
            {
                query = query.Where(a => a.CreatedTime >= filter.DateFrom.Value);
            }

            if (filter.DateTo.HasValue)
            {
                query = query.Where(a => a.CreatedTime <= filter.DateTo.Value);
            }

            if (filter.IsVoided.HasValue)
            {
                query = query.Where(a => a.IsVoided == filter.IsVoided.Value);
            }

            if (filter.UserId.HasValue)
            {
                query = query.Where(a => a.UserId == filter.UserId.Value);
            }

            // Only the invoices on this page are loaded; payment references and refunds below are
            // fetched just for them.
            PagedList<Invoice> result = await Pagination.PaginateAsync<Invoice, InvoiceModel>(query, filter);

            List<InvoiceModel> dtos = new List<InvoiceModel>();

            List<int> invoiceIds = new List<int>();

            // The page's invoice ids are collected for the refund query. Each payment's Payment
            // reference is loaded with its own query, so a page with 3 invoices of 2 payments each
            // makes 6 extra round trips.
            foreach (var a in result.Data)
            {
                invoiceIds.Add(a.Id);

                if (includePayments)
                {
                    foreach (var b in a.InvoicePayments)
                    {
                        // payment is not included
                        await cx.Entry(b).Reference(a => a.Payment).LoadAsync();
                    }
                }
            }

            // Stays null unless refunds were requested, which InvoiceEntityToDTO treats as leaving
            // the refunds unset.
            List<RefundInvoicePayment> refunds = null;

            if (includeRefunds)
            {
                // One query for the whole page. For page ids [3, 7], refunds for both invoices are
                // fetched together and then split by InvoiceId during mapping.
                refunds = await cx.InvoicePaymentRefund.Where(a => invoiceIds.Contains(a.InvoiceId)).ToListAsync();
            }

            foreach (Invoice entity in result.Data)
            {
                dtos.Add(InvoiceEntityToDTO(entity, includePayments, includeRefunds, refunds));
            }

            return new PagedList<InvoiceModel>(dtos) { PrevCursor = result.PrevCursor, NextCursor = result.NextCursor };
        }

        /// <summary>
        /// Single-invoice version of GetInvoicesAsync with the same expand rules and the same
        /// exception when refunds are requested without payments.
        /// </summary>
        public async Task<InvoiceModel> GetInvoiceByIdAsync(int id, ModelFilterOptions options)
        {
            bool includePayments = options.Expand is not null && options.Expand.Any(a => a.Equals(EXPAND_OPTION_PAYMENTS, StringComparison.OrdinalIgnoreCase));
            bool includeRefunds = options.Expand is not null && options.Expand.Any(a => a.Equals(EXPAND_OPTION_REFUNDS, StringComparison.OrdinalIgnoreCase));

            if (includeRefunds && !includePayments)
            {
                throw new Exception("Cannot expand refunds without payments.");
            }

            using var cx = GetDbNonProxyContext();

            var query = cx.Invoices
                .Include(a => a.InvoiceLines)
                .Where(a => a.Id == id);

            if (includePayments)
            {
                query = query
                    .Include(a => a.InvoicePayments);
            }

            Invoice entity = await query.FirstOrDefaultAsync();

            // FirstOrDefaultAsync gives null for an unknown id, which is reported as a missing
            // InvoiceModel.
            if (entity == null)
            {
                throw new EntityNotFoundException(id, typeof(InvoiceModel));
            }

            if (includePayments)
            {
                // As in the list method, each payment's Payment reference is loaded separately so
                // the mapper can read its method and amounts.
                foreach (var a in entity.InvoicePayments)
                {
                    // payment is not included
                    await cx.Entry(a).Reference(a => a.Payment).LoadAsync();
                }
            }

            List<RefundInvoicePayment> refunds = null;

            if (includeRefunds)
            {
                // Refunds are filtered by the requested id, so the mapper's own InvoiceId filter
                // keeps all of them.
                refunds = await cx.InvoicePaymentRefund.Where(a => a.InvoiceId == id).ToListAsync();
            }

            return InvoiceEntityToDTO(entity, includePayments, includeRefunds, refunds);
        }

        /// <summary>
        /// Passes the refund method id and two fixed flags to InvoiceVoidAsync. On success it
        /// returns an empty UpdateResult, and any failure surfaces as an exception from that call.
        /// </summary>
        public async Task<UpdateResult> VoidInvoiceAsync(int id, RefundOptions refundOptions)
        {
            await InvoiceVoidAsync(id, refundOptions.RefundMethodId, true, false);
            return new UpdateResult();
        }

        /// <summary>
        /// Field-by-field copy; the deleted flag is carried over, so soft-deleted units stay
        /// visible to callers.
        /// </summary>
        static MonetaryUnitModel MonetaryUnitEntityToDTO(Gizmo.DAL.Entities.MonetaryUnit monetaryUnit)
        {
            return new MonetaryUnitModel()
            {
                Id = monetaryUnit.Id,
                Name = monetaryUnit.Name,
                Value = monetaryUnit.Value,
                DisplayOrder = monetaryUnit.DisplayOrder,
                IsDeleted = monetaryUnit.IsDeleted
            };
        }

        /// <summary>
        /// Builds a new entity from the model; it does not read from or attach to any context.
        /// </summary>
        static Gizmo.DAL.Entities.MonetaryUnit MonetaryUnitDTOToEntity(IMonetaryUnitModel monetaryUnit)
        {
            Gizmo.DAL.Entities.MonetaryUnit entity = new Gizmo.DAL.Entities.MonetaryUnit();

            // Only models that carry an identifier set Id. Others leave it at 0, the default for a
            // new entity.
            if (monetaryUnit is IModelIntIdentifier canBeUpdated)
            {
                entity.Id = canBeUpdated.Id;
            }

            entity.Name = monetaryUnit.Name;
            entity.Value = monetaryUnit.Value;
            entity.DisplayOrder = monetaryUnit.DisplayOrder;
            entity.IsDeleted = monetaryUnit.IsDeleted;
            return entity;
        }

    }
}
