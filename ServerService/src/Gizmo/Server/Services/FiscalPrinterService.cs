/*
 * Bridges fiscal printer operations to a companion connection through CompanionHubRequestHandler:
 * checking or opening the printer's shift, closing it, and printing receipts. Each public method
 * calls the handler and translates three known failure kinds into the server's
 * FiscalPrinterException with a matching error code. A missing companion connection becomes
 * PrinterConnectionNotFound, a driver error keeps its native code, and a point-of-service package
 * error keeps its own code as an int. Shift opening and closing first resolve a cashier name from
 * a database operator through a shared private helper, so callers must supply a DbContext.
 */
using Gizmo.DAL.Contexts;
using Gizmo.PointOfService;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Models;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Models;
using Gizmo.Server.Web.Hubs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using FiscalPrinterException = Gizmo.Server.Exceptions.FiscalPrinterException;

namespace Gizmo.Server.Services
{
    [Register(Types = new Type[] { typeof(IFiscalPrinterService), typeof(FiscalPrinterService) })]
    public sealed class FiscalPrinterService : IFiscalPrinterService
    {
        private readonly CompanionHubRequestHandler _companionHubRequestHandler;
        private readonly ILogger<FiscalPrinterService> _logger;

        public FiscalPrinterService(CompanionHubRequestHandler companionHubRequestHandler, ILogger<FiscalPrinterService> logger)
        {
            this._companionHubRequestHandler = companionHubRequestHandler;
            this._logger = logger;
        }

        // Only checks the shift and never changes it: a not-initialized shift throws NotOpened, an
        // expired shift throws with the ShiftOpen code, and every other status returns normally.
        public async Task FiscalPrinterEnsureShiftAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var status = await _companionHubRequestHandler.GetPrinterStatusAsync(cancellationToken);
                if (status.ShiftStatus == FiscalPrinterShiftStatus.ShiftNotInitialized)
                {
                    throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.NotOpened);
                }
                else if (status.ShiftStatus == FiscalPrinterShiftStatus.ShiftExpired)
                {
                    throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.ShiftOpen);
                }
            }
            catch (CompanionNoConnectioNexcption)
            {
                throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.PrinterConnectionNotFound);
            }
            catch (FiscalPrinterDriverException e)
            {
                throw new FiscalPrinterException(e.Message, FiscalPrinterExceptionErrorCode.DriverException, e.NativeErrorCode);
            }
            catch (Gizmo.PointOfService.FiscalPrinterException e) //POS package exception
            {
                throw new FiscalPrinterException(e.Message, FiscalPrinterExceptionErrorCode.PrinterException, (int)e.ErrorCode);
            }
            catch
            {
                // Exceptions of other types propagate unchanged.
                throw;
            }
        }

        // Dispatches on the concrete receipt type to the matching handler call and wraps the
        // handler's result together with the receipt. With throwExceptions false, every failure
        // inside the try is swallowed and the method returns a result with IsFailed set, so
        // callers must check that flag. With it true, the mapped exceptions are thrown instead.
        public async Task<ReceiptPrintResult> FiscalReceiptPrintAsync(POSReceiptBase receipt, bool throwExceptions = false, CancellationToken cancellationToken = default)
        {
            // The null check sits outside the try, so a null receipt throws whatever
            // throwExceptions says.
            if (receipt == null)
            {
                throw new ArgumentNullException(nameof(receipt));
            }

            try
            {
                if (receipt is POSReceipt normalReceipt)
                {
                    var r = await _companionHubRequestHandler.PrintReceiptAsync(normalReceipt, cancellationToken);
                    return new ReceiptPrintResult(r, receipt);
                }
                else if (receipt is POSDepositReceipt depositReceipt)
                {
                    var r = await _companionHubRequestHandler.DepositAsync(depositReceipt, cancellationToken);
                    return new ReceiptPrintResult(r, receipt);
                }
                else if (receipt is POSTransactionReceipt transactionReceipt)
                {
                    var r = await _companionHubRequestHandler.PrintTransactionReceiptAsync(transactionReceipt, cancellationToken);
                    return new ReceiptPrintResult(r, receipt);
                }
                else
                {
                    // Because this is inside the try, an unknown receipt type lands in the
                    // catch-all below: it is logged and, unless throwExceptions is true, turned
                    // into a failed result.
                    throw new NotSupportedException();
                }
            }
            catch (CompanionNoConnectioNexcption)
            {
                if (throwExceptions)
                    throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.PrinterConnectionNotFound);
            }
            catch (FiscalPrinterDriverException e)
            {
                if (throwExceptions)
                    throw new FiscalPrinterException(e.Message, FiscalPrinterExceptionErrorCode.DriverException, e.NativeErrorCode);
            }
            catch (Gizmo.PointOfService.FiscalPrinterException e) //POS package exception
            {
                if (throwExceptions)
                    throw new FiscalPrinterException(e.Message, FiscalPrinterExceptionErrorCode.PrinterException, (int)e.ErrorCode);
            }
            catch (Exception e) //catch all
            {
                // Only this branch logs; the three mapped kinds are dropped silently when
                // throwExceptions is false.
                _logger.LogError(e, "Fiscal printer command print failed.");
                if (throwExceptions)
                    throw;
            }

            // Reached only when an exception was caught and not rethrown.
            return new ReceiptPrintResult(receipt) { IsFailed = true };
        }

        // Builds the cashier shown on the printer. An operator that is not itself a UserOperator
        // is resolved through its CreatedBy reference, which is loaded from cx when not already
        // populated. When no user is found, the cashier is named System.
        private async Task<FiscalPrinterCashier> FiscalReceiptCahierAsync(Gizmo.DAL.Entities.CreatedByOperatorBase createdByOperator, DefaultDbContext cx, CancellationToken ct = default)
        {
            var userOperator = createdByOperator as Gizmo.DAL.Entities.UserOperator;
            if (userOperator == null)
            {
                if (createdByOperator.CreatedBy == null)
                    await cx.Entry(createdByOperator).Reference(x => x.CreatedBy).LoadAsync(ct);
                userOperator = createdByOperator.CreatedBy;
            }

            if (userOperator == null)
            {
                return new FiscalPrinterCashier()
                {
                    Name = "System",
                };
            }

            // Falls back to Username only when both name parts are empty or null, since the joined
            // string is then a single space. For example, FirstName "Ann" with LastName null gives
            // "Ann ", which is kept as the name.
            var name = $"{userOperator.FirstName} {userOperator.LastName}";
            var cahierName = string.IsNullOrWhiteSpace(name) ? userOperator.Username : name;
            return new FiscalPrinterCashier()
            {
                Name = cahierName,
            };
        }

        // The operator lookup and cashier name are resolved before the try, so database failures
        // are not mapped to FiscalPrinterException codes.
        public async Task ShiftCloseAsync(int operatorId, DefaultDbContext dbContext, CancellationToken cancellationToken = default)
        {
            var userOperator = await dbContext.DemandFindEntityAsync<Gizmo.DAL.Entities.UserOperator, Gizmo.Web.Api.Models.OperatorModel>(operatorId, cancellationToken);
            var cahier = await FiscalReceiptCahierAsync(userOperator, dbContext, cancellationToken);
            try
            {
                await _companionHubRequestHandler.CloseShiftAsync(cahier, cancellationToken);
            }
            catch (CompanionNoConnectioNexcption)
            {
                throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.PrinterConnectionNotFound);
            }
            catch (FiscalPrinterDriverException e)
            {
                throw new FiscalPrinterException(e.Message, FiscalPrinterExceptionErrorCode.DriverException, e.NativeErrorCode);
            }
            catch (Gizmo.PointOfService.FiscalPrinterException e) //POS package exception
            {
                throw new FiscalPrinterException(e.Message, FiscalPrinterExceptionErrorCode.PrinterException, (int)e.ErrorCode);
            }
            catch
            {
                throw;
            }
        }

        // Opens a shift whenever the printer reports any status other than ShiftOpen, including an
        // expired shift, and does nothing when the shift is already open.
        public async Task ShiftEnsureOpenAsync(int operatorId, DefaultDbContext dbContext, CancellationToken cancellationToken = default)
        {
            //try to probe the printer state
            var userOperator = await dbContext.DemandFindEntityAsync<Gizmo.DAL.Entities.UserOperator>(operatorId, cancellationToken);

            try
            {
                var status = await _companionHubRequestHandler.GetPrinterStatusAsync(cancellationToken);
                if (status.ShiftStatus != FiscalPrinterShiftStatus.ShiftOpen)
                {
                    // The cashier is resolved only when a shift must be opened, which avoids a
                    // database load on the already-open path.
                    var cashier = await FiscalReceiptCahierAsync(userOperator, dbContext, cancellationToken);
                    await _companionHubRequestHandler.OpenShiftAsync(cashier, cancellationToken);
                }
            }
            catch (CompanionNoConnectioNexcption)
            {
                throw new FiscalPrinterException(FiscalPrinterExceptionErrorCode.PrinterConnectionNotFound);
            }
            catch (FiscalPrinterDriverException e)
            {
                throw new FiscalPrinterException(e.Message, FiscalPrinterExceptionErrorCode.DriverException, e.NativeErrorCode);
            }
            catch (Gizmo.PointOfService.FiscalPrinterException e) //POS package exception
            {
                throw new FiscalPrinterException(e.Message, FiscalPrinterExceptionErrorCode.PrinterException, (int)e.ErrorCode);
            }
            catch
            {
                throw;
            }
        }
    }
}
