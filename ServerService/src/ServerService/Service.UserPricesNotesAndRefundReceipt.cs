/*
 * Adds per-user-group prices to products and notes to member users, and builds fiscal refund
 * receipts for refunded deposit payments. Each public method opens its own non-proxy context,
 * checks that the referenced entities exist, throwing not-found or already-referenced exceptions,
 * adds the new child entity through its parent's collection, saves, and returns the generated id.
 * The private receipt builder works on a context and cancellation token supplied by the caller. It
 * looks up the fiscal signature of the original deposit, then produces either a service-style
 * refund receipt or a deposit refund receipt, depending on financial configuration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using SharedLib;
using Gizmo.Server.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using MessagePack.Resolvers;
using MessagePack;
using Microsoft.AspNetCore.Mvc;
using JsonSerializer = System.Text.Json.JsonSerializer;
using Microsoft.AspNetCore.StaticFiles;
using Gizmo.Web.Api.Models;
using System.Text.Json.Serialization;
using System.Text.Json;
using Microsoft.OpenApi.Models;
using Microsoft.AspNetCore.Http;
using System.Runtime.CompilerServices;
using Gizmo.Server.Models;
using System.IO;
using Serilog.Events;
using Gizmo.PointOfService.Models;
using Gizmo.Server.Services.Repositories;
using Gizmo.Server.Exceptions;
using Gizmo.PointOfService.Enums;

namespace ServerService
{
    ///<Summary>This class has not been documented yet.</Summary>
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, Gizmo.Server.Services.Repositories.IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
		#region Products
		/// <summary>
		/// Adds a price for one user group to the product with the given id; bundles are rejected
		/// and each user group may have at most one price per product.
		/// </summary>
		public async Task<CreateResult> CreateProductUserPrice(int id, ProductUserPriceModelCreate productUserPrice)
        {
            using var context = GetDbNonProxyContext();

            // UserGroupPrices is included so the duplicate check and the Add below work on the
            // product's existing prices.
            var product = await context.Products.Include(a => a.UserGroupPrices).FirstOrDefaultAsync(a => a.Id == id);

            if (product == null)
                throw new EntityNotFoundException(id, typeof(ProductModel));

            // Checked before the duplicate and group checks, so a bundle always yields this error
            // whatever the group id.
            if (product is ProductBundle)
                throw new ProductException(ProductExceptionErrorCode.CantChangeThisProperty);

            // The duplicate check runs before the group-existence check, so an id already used on
            // this product reports already-referenced rather than not-found.
            if (product.UserGroupPrices.Where(a => a.UserGroupId == productUserPrice.UserGroupId).Count() > 0)
                throw new EntityAlreadyReferencedException<UserGroupModel, ProductModel>(productUserPrice.UserGroupId, id);

            if (!await context.UserGroups.AnyAsync(a => a.Id == productUserPrice.UserGroupId))
                throw new EntityNotFoundException(productUserPrice.UserGroupId, typeof(UserGroupModel));

            var newpp = new ProductUserPrice()
            {
                ProductId = id,
                UserGroupId = productUserPrice.UserGroupId,
                Price = productUserPrice.Price,
                PointsPrice = productUserPrice.PointsPrice,
                PurchaseOptions = productUserPrice.PurchaseOptions,
                IsEnabled = productUserPrice.IsEnabled

            };

            // Adding through the navigation collection makes SaveChangesAsync insert the row with
            // ProductId set; newpp.Id is only filled in after the save.
            product.UserGroupPrices.Add(newpp);

            await context.SaveChangesAsync();

            return new CreateResult { Id = newpp.Id };
        }
        #endregion

		#region Users
		/// <summary>
		/// Attaches a new note to the user with the given id; only users found in the UsersMember
		/// set qualify.
		/// </summary>
		public async Task<CreateResult> CreateUserNote(int id, UserNoteModelCreate userNote)
        {
            using var context = GetDbNonProxyContext();

            var user = await context.UsersMember.Where(a => a.Id == id).FirstOrDefaultAsync();

            if (user == null)
                throw new EntityNotFoundException(id, typeof(UserModel));


            var userNoteEntity = new UserNote();
			userNoteEntity.Text = userNote.Text;
			// The model's Severity is stored in the entity property spelled Sevirity.
			userNoteEntity.Sevirity = userNote.Severity;
			user.Notes.Add(userNoteEntity);

            await context.SaveChangesAsync();

            // The id is read after SaveChangesAsync, once the database has assigned it.
            return new CreateResult { Id = userNoteEntity.Id };
        }
        #endregion
        #region Refund

        /// <summary>
        /// Builds the fiscal receipt for one refund deposit payment using the caller's context,
        /// which must not be null.
        /// </summary>
        private async Task<ReceiptGenerateResult> GenerateRefundDepositPaymentReceipt(DefaultDbContext cx, int refundDepositPaymentId, CancellationToken ct)
        {
            ThrowIfContextIsNull(cx);

            var refundDepositPayment = await cx.DemandFindEntityAsync<RefundDepositPayment>(refundDepositPaymentId, ct);
            var receiptSignature = default(string);
            // When deposits are treated as a service, a refund needs the original receipt's
            // signature before any receipt can be printed.
            var dontWriteReceiptSignatureToDb = FinancialConfiguration.TreatDepositsAsService;

            // The signature comes from the chain refund, then original deposit payment, then that
            // payment's fiscal receipt; it stays null if any link is missing.
            if (refundDepositPayment.DepositPaymentId != null)
            {
                var dp = await cx.DemandFindEntityAsync<DepositPayment>(refundDepositPayment.DepositPaymentId.Value, ct);

                if (dp.FiscalReceiptId != null)
                {
                    var fiscalReceipt = await cx.DemandFindEntityAsync<FiscalReceipt>(dp.FiscalReceiptId.Value, ct);

                    receiptSignature = fiscalReceipt.Signature;
                }
            }
           

            // Stops with NoSignature when a signature is required but blank, for example when the
            // refund is linked to a deposit whose fiscal receipt is missing. A refund with no
            // linked deposit and service treatment off goes on with a null signature.
            if ((dontWriteReceiptSignatureToDb || refundDepositPayment.DepositPaymentId != null) && string.IsNullOrWhiteSpace(receiptSignature))
            {
                return ReceiptGenerateResult.Create(ReceiptGenerateState.NoSignature);
            }

            var cashier = await FiscalReceiptCahierAsync(refundDepositPayment, cx, ct);

            var resultReceipts = new List<Gizmo.PointOfService.Models.POSReceiptBase>();
            var taxSystemType = (FiscalPrinterTaxSystemTypes)FinancialConfiguration.ServicesTaxSystemType;

            var refundTotal = refundDepositPayment.Amount;
            var methodFiscalId = refundDepositPayment.RefundMethodId;

            // These are the ids of payment methods with a positive id and the IsCashPayment flag,
            // used to classify the refund method.
            var cashMethods = await cx.PaymentMethods.Where(a => a.Id > 0   && a.Options.HasFlag(PaymentMethodOptionType.IsCashPayment)).Select(a => a.Id).ToListAsync();

            var fiscalPayment = new List<Gizmo.PointOfService.Models.POSReceiptPaymentEntry>
            {
                new()
                {
                    // Method -2 maps to Card, and so does a positive id that is not a cash method.
                    // A positive cash id maps to Cash, and 0 or any other non-positive id also
                    // maps to Cash. For example, if cash methods are [1] then 1 gives Cash, 3
                    // gives Card and -2 gives Card.
                    PaymentMethod = (methodFiscalId == -2 || (methodFiscalId > 0 && !cashMethods.Contains(methodFiscalId))) ? Gizmo.PointOfService.Enums.FiscalPrinterPaymentMethods.Card : Gizmo.PointOfService.Enums.FiscalPrinterPaymentMethods.Cash,
                    Amount = refundTotal
                }
            };


            // In service mode the refund is printed as one service item line for the full amount;
            // otherwise a dedicated deposit receipt carries the amount.
            if (dontWriteReceiptSignatureToDb)
            {
                var entries = new List<Gizmo.PointOfService.Models.POSReceiptItemEntry>()
                {
                    new()
                    {
                        // Falls back to "Deposit" when no deposit service name is configured.
                        UnitName = string.IsNullOrEmpty(FinancialConfiguration.DepositServiceName) ? "Deposit" : FinancialConfiguration.DepositServiceName,
                        UnitPrice = refundTotal,
                        Quantity = 1,
                        ItemType = ItemEntryType.Service,
                        PaymentType = dontWriteReceiptSignatureToDb ? Gizmo.PointOfService.Enums.FiscalPrinters.FiscalPrinterPaymentTypes.Credit : Gizmo.PointOfService.Enums.FiscalPrinters.FiscalPrinterPaymentTypes.FullPayment
                    }
                };


                resultReceipts.Add(new Gizmo.PointOfService.Models.POSReceipt()
                {
                    Cashier = cashier,
                    Payments = fiscalPayment,
                    Items = entries,
                    ReceiptType = Gizmo.PointOfService.Enums.FiscalPrinterReceiptTypes.Refund,
                    ElectronicReceiptData = null,
                    ReturnedReceiptFiscalSign = receiptSignature,
                    TaxSystemType = taxSystemType
                });
            }
            else
            {
                // Deposit mode puts the amount in DepositAmount instead of item lines and sets no
                // electronic receipt data.
                resultReceipts.Add(new Gizmo.PointOfService.Models.POSDepositReceipt()
                {
                    Cashier = cashier,
                    Payments = fiscalPayment,
                    DepositAmount = refundTotal,
                    TaxSystemType = taxSystemType,
                    ReceiptType = Gizmo.PointOfService.Enums.FiscalPrinterReceiptTypes.Refund,
                    ReturnedReceiptFiscalSign = receiptSignature
                });
            }


            // Success always carries exactly one receipt here.
            return ReceiptGenerateResult.Create(ReceiptGenerateState.Sucess, resultReceipts);

        }



        #endregion
    }
}
