/*
 * Records fiscal receipt print state, prints receipts through the companion agent, and hands out
 * application license keys. The fiscal helpers take a DefaultDbContext and a saveChanges flag from
 * the caller, so several changes can be written in one save. Printer failures reported by the
 * companion become server FiscalPrinterException values with an error code. License keys are read
 * from the database, but which keys are in use and which key was handed out last are kept in
 * memory, in dictionaries keyed by license id. Free counts and picks therefore combine a query
 * with that shared in-memory state.
 */
using CommandLine;
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Web.Hubs;
using IntegrationLib;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;
using MimeKit.Cryptography;
using Serilog;
using SharedLib;
using SharedLib.Dispatcher;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text.Json;
using TransformLib;
using static System.Net.Mime.MediaTypeNames;
using PointOfService = Gizmo.PointOfService;

namespace ServerService
{
    public partial class Service: IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService,
      IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService,IBackupService, 
      ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, 
      Gizmo.Server.Services.IClientEventMessageProcessorService, Gizmo.Server.Services.Repositories.IDatabaseLogService,
      Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        #region Private Methods
        /// <summary>
        /// Finds the row behind a receipt. Sale and Return both map to an Invoice, which has a
        /// separate status column for each. DepositIncome maps to a DepositPayment, and
        /// DepositRefund and DepositWithdrawal map to a RefundDepositPayment. Any other type gives
        /// no entity, and the method returns without changing anything.
        /// </summary>
        private async Task FiscalReceiptSetPrintStatusAsync(int entityId, FiscalReceiptType receiptType, 
          FiscalReceiptPrintStatus status, bool saveChanges,  DefaultDbContext cx, CancellationToken ct)
        {
            ThrowIfContextIsNull(cx);
            EntityBase entity = receiptType switch
            {
                FiscalReceiptType.Sale or FiscalReceiptType.Return => await cx.DemandFindEntityAsync<Invoice>(entityId, ct),
                FiscalReceiptType.DepositIncome => await cx.DemandFindEntityAsync<DepositPayment>(entityId, ct),
                FiscalReceiptType.DepositRefund or FiscalReceiptType.DepositWithdrawal => await cx.DemandFindEntityAsync<RefundDepositPayment>(entityId, ct),
                _ => null
            };
            if (entity == null)
            {
                return;
            }
            var entry = cx.Entry(entity);
            Microsoft.EntityFrameworkCore.ChangeTracking.PropertyEntry prop = null;
            // The property is chosen from the same receipt types as the entity above, so every
            // type that gets past the null check sets prop.
            switch (receiptType)
            {
                case FiscalReceiptType.Sale:
                    prop = entry.Property(nameof(Invoice.SaleFiscalReceiptStatus));
                    break;
                case FiscalReceiptType.Return:
                    prop = entry.Property(nameof(Invoice.ReturnFiscalReceiptStatus));
                    break;
                case FiscalReceiptType.DepositIncome:
                    prop = entry.Property(nameof(DepositPayment.FiscalReceiptStatus));
                    break;
                case FiscalReceiptType.DepositRefund:
                case FiscalReceiptType.DepositWithdrawal:
                    prop = entry.Property(nameof(RefundDepositPayment.FiscalReceiptStatus));
                    break;
            }
            // The status is stored as the text of its int value, since the status columns are
            // strings. IsModified is set so the column is written even when the value is unchanged.
            prop.CurrentValue = ((int)status).ToString();
            prop.IsModified = true;
            // When saveChanges is false, the change stays tracked in cx and is written by the
            // caller's next save.
            if (saveChanges)
            {
                await cx.SaveChangesAsync(ct);
            }
        }
        /// <summary>
        /// Returns normally only when the printer reports a shift that is neither expired nor
        /// closed. Failures from the companion are rethrown as server FiscalPrinterException,
        /// keeping the native or printer error code.
        /// </summary>
        private async Task FiscalPrinterEnsureShiftAsync(CancellationToken ct = default)
        {
            try
            {
                var printerStatus = await CompanionRequestHandler.GetPrinterStatusAsync(ct);
                // Only an open shift lets the print go on: a shift open past its 24 hours and a
                // closed shift are reported as exceptions.
                if (printerStatus.ShiftStatus == PointOfService.Enums.FiscalPrinterShiftStatus.Expired)
                {
                    throw new Gizmo.Server.Exceptions.FiscalPrinterException(Gizmo.Server.Exceptions.FiscalPrinterExceptionErrorCode.ShiftAlreadyOpen);
                }
                if (printerStatus.ShiftStatus == PointOfService.Enums.FiscalPrinterShiftStatus.Closed)
                {
                    throw new Gizmo.Server.Exceptions.FiscalPrinterException(Gizmo.Server.Exceptions.FiscalPrinterExceptionErrorCode.ShiftAlreadyClosed);
                }
            }
            catch(Gizmo.Server.Web.Hubs.CompanionNoConnectioNexcption)
            {
                throw new Gizmo.Server.Exceptions.FiscalPrinterException(Gizmo.Server.Exceptions.FiscalPrinterExceptionErrorCode.NoConnectionToAgent);
            }
            catch (PointOfService.FiscalPrinterDriverException drvex)
            {
                throw new Gizmo.Server.Exceptions.FiscalPrinterException(drvex.Message, 
                  Gizmo.Server.Exceptions.FiscalPrinterExceptionErrorCode.DriverException, drvex.NativeErrorCode);
            }
            catch (PointOfService.FiscalPrinterException posex)
            {
                throw new Gizmo.Server.Exceptions.FiscalPrinterException(posex.Message,
                  Gizmo.Server.Exceptions.FiscalPrinterExceptionErrorCode.PrinterError, posex.ErrorCode);
            }
            catch
            {
                // Any other exception passes to the caller unchanged.
                throw;
            }
        }
        /// <summary>
        /// Builds a receipt row from printer results. A null createdTime falls back to local
        /// DateTime.Now, and a null tax system is stored as null rather than as an int. When
        /// saveChanges is false, the row is only added to cx and is stored when the caller saves.
        /// </summary>
        private async Task<FiscalReceipt> FiscalReceiptCreateAsync(FiscalReceiptType type, PointOfService.Enums.FiscalPrinterTaxSystemTypes? taxSystem, 
          int? documentNumber, string fiscalSign, int? shiftId, int? registerId, int? operatorId, DateTime? createdTime, DefaultDbContext cx, bool saveChanges,
          CancellationToken ct = default)
        {
            ThrowIfContextIsNull(cx);
            var newReceipt = new FiscalReceipt()
            {
                Type = (int)type,
                TaxSystem = taxSystem == null ? null : (int)taxSystem,
                Signature = fiscalSign,
                DocumentNumber = documentNumber,
                ShiftId = shiftId,
                RegisterId = registerId,
                CreatedById = operatorId,
                CreatedTime = createdTime ?? DateTime.Now,
                IgnoreCreatedUpdate = true
            };
            cx.FiscalReceipts.Add(newReceipt);
            if(saveChanges)
            {
                await cx.SaveChangesAsync(ct);
            }
            return newReceipt;
        }
        /// <summary>
        /// Sends the receipt to a companion call chosen by its runtime type. The type checks run in
        /// order, so a receipt that matches more than one pattern takes the first branch. When
        /// throwExceptions is false, every failure inside the try returns a result with IsFailed
        /// set instead of throwing, and only the general catch logs the failure.
        /// </summary>
        private async Task<Gizmo.Server.Models.ReceiptPrintResult> FiscalReceiptPrintAsync(PointOfService.Models.POSReceiptBase receipt, bool throwExceptions = false, CancellationToken ct = default)
        {
            // This check sits before the try, so a null receipt always throws to the caller,
            // whatever throwExceptions is.
            if (receipt == null)
            {
                throw new ArgumentNullException(nameof(receipt));
            }
            try
            {
                if (receipt is PointOfService.Models.POSReceipt saleReceipt)
                {
                    var result = await CompanionRequestHandler.PrintReceiptAsync(saleReceipt, ct);
                    return new Gizmo.Server.Models.ReceiptPrintResult(result, receipt);
                }
                else if (receipt is PointOfService.Models.POSDepositReceipt depositReceipt)
                {
                    var result = await CompanionRequestHandler.DepositAsync(depositReceipt, ct);
                    return new Gizmo.Server.Models.ReceiptPrintResult(result, receipt);
                }
                else if (receipt is PointOfService.Models.POSTransactionReceipt transactionReceipt)
                {
                    var result = await CompanionRequestHandler.PrintTransactionReceiptAsync(transactionReceipt, ct);
                    return new Gizmo.Server.Models.ReceiptPrintResult(result, receipt);
                }
                {
                    // This throw is inside the try, so the general catch below logs it. With
                    // throwExceptions false, the caller gets a failed result rather than
                    // NotSupportedException.
                    throw new NotSupportedException();
                }
            }
            catch (CompanionNoConnectioNexcption)
            {
                if (throwExceptions)
                {
                    // An exception thrown inside a catch clause is not handled by the later catch
                    // clauses, so these translated exceptions reach the caller without being
                    // logged.
                    throw new Gizmo.Server.Exceptions.FiscalPrinterException(Gizmo.Server.Exceptions.FiscalPrinterExceptionErrorCode.NoConnectionToAgent);
                }
            }
            catch (PointOfService.FiscalPrinterDriverException drvex)
            {
                if (throwExceptions)
                {
                    throw new Gizmo.Server.Exceptions.FiscalPrinterException(drvex.Message,
                      Gizmo.Server.Exceptions.FiscalPrinterExceptionErrorCode.DriverException, drvex.NativeErrorCode);
                }
            }
            catch (PointOfService.FiscalPrinterException posex)
            {
                if (throwExceptions)
                {
                    throw new Gizmo.Server.Exceptions.FiscalPrinterException(posex.Message, 
                      Gizmo.Server.Exceptions.FiscalPrinterExceptionErrorCode.PrinterError, posex.ErrorCode);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Fiscal printer command print failed.");
                if (throwExceptions)
                {
                    throw;
                }
            }
            return new Gizmo.Server.Models.ReceiptPrintResult(receipt) { IsFailed = true };
        }
        #endregion Private Methods
        #region Licences management
        /// <summary>
        /// Each read atomically increments the shared counter, so every read gives a new id, one
        /// above the previous value.
        /// </summary>
        private int ReservationId => Interlocked.Increment(ref reservationId);
        /// <summary>
        /// Holds license reservations per message dispatcher, keyed by reservation id. The
        /// dictionary is created on first access.
        /// </summary>
        public Dictionary<IMessageDispatcher, Dictionary<int, LicenseReservation>> Reservations
        {
            get
            {
                if (reservations == null)
                {
                    reservations = new Dictionary<IMessageDispatcher, Dictionary<int, LicenseReservation>>();
                }
                return reservations;
            }
        }
        /// <summary>
        /// For each license id, holds the position, in GetNextFreeLicense's ordered key list, of
        /// the key it handed out last.
        /// </summary>
        private ConcurrentDictionary<int, int> ReservationIndexes
        {
            get
            {
                if (reservationIndexes == null)
                {
                    reservationIndexes = new ConcurrentDictionary<int, int>();
                }
                return reservationIndexes;
            }
        }
        /// <summary>
        /// For each license id, holds the ids of keys counted as in use. GetFreeKeysCount subtracts
        /// the number of these ids from the enabled key count.
        /// </summary>
        private ConcurrentDictionary<int, HashSet<int>> LicenseKeyStates
        {
            get
            {
                if (licenseKeyStaus == null)
                {
                    licenseKeyStaus = new ConcurrentDictionary<int, HashSet<int>>();
                }
                return licenseKeyStaus;
            }
        }
        private int GetKeysCount(int licenseId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);
            var count = cx.LicenseKeys.Where(key => key.IsEnabled == true).Where(key => key.LicenseId == licenseId).Count();
            return count;
        }
        private int GetFreeKeysCount(int licenseId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);
            var count = GetKeysCount(licenseId, cx);
            // The in-use sets are read under LICENSE_OP_LOCK. For example, 5 enabled keys with 2
            // ids in the set gives 3 free keys. A license with no entry has all of its enabled
            // keys counted as free.
            lock (LICENSE_OP_LOCK)
            {
                if (LicenseKeyStates.TryGetValue(licenseId, out var licenseKeyStateBits))
                {
                    return count - licenseKeyStateBits.Count;
                }
            }
            return count;
        }
        private bool HasFreeKeys(int licenseId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);
            return GetFreeKeysCount(licenseId, cx) > 0;
        }

        /// <summary>
        /// Returns an unused enabled key for the license, or null when none qualifies.
        /// </summary>
        private IApplicationLicense GetNextFreeLicense(int licenseId, int? hostId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);
            // A key passes when it is assigned to hostId or assigned to no host, so a null hostId
            // lets only unassigned keys through. Ordering by Id keeps list positions comparable
            // between calls while the keys do not change.
            var allKeys = cx.LicenseKeys.AsNoTracking().OrderBy(key => key.Id).Where(key => key.IsEnabled == true).
              Where(key => key.LicenseId == licenseId).Where(key => key.AssignedHostId == hostId || !(key.AssignedHostId != null)).
              Select(key => new
              {
                  key.Guid,
                  key.Id,
                  key.Comment,
                  key.Value,
                  key.AssignedHostId

              }).ToList();
            var licenseKeyStateBits = LicenseKeyStates.GetOrAdd(licenseId, new HashSet<int>());
            // Every key in allKeys is either assigned to this host or unassigned, so this is true
            // when the host has its own keys. In that case only those keys are candidates. If all
            // of them are in use, the result is null even when unassigned keys are free.
            bool hostHasReservedKeys = allKeys.Where(a => a.AssignedHostId != null).Count() > 0;
            var keyItems = allKeys.Where(key => licenseKeyStateBits.Any(a => a == key.Id) == false).
              Where(key => (hostHasReservedKeys == true && key.AssignedHostId != null) || (hostHasReservedKeys == false && key.AssignedHostId == null)).
              ToList();
            if (keyItems == null || keyItems.Count == 0)
            {
                return null;
            }
            // A stored position of -1 means no key has been handed out yet, so the first candidate
            // is taken. Example: allKeys ids are 10, 11, 12, 13, the last position is 1, and 12 is
            // in use. The candidates after position 1 leave only 13, at position 3, which is
            // picked. When no candidate lies after the last position, the pick wraps back to the
            // first candidate.
            var lastReservationIndex = ReservationIndexes.GetOrAdd(licenseId, -1);
            var licenseKeyItem = keyItems.First();
            if (keyItems.Count > 1 && lastReservationIndex >= 0)
            {
                var nextAfterLastItems = keyItems.Where(lp => allKeys.IndexOf(lp) > lastReservationIndex).OrderBy(lp => allKeys.IndexOf(lp));
                if (nextAfterLastItems.Count() > 0)
                {
                    licenseKeyItem = nextAfterLastItems.First();
                }
            }
            // The stored value is a position in this call's filtered list, not a key id. It is
            // shared by every host asking for this license.
            ReservationIndexes[licenseId] = allKeys.IndexOf(licenseKeyItem);
            // The picked key's id is not added to LicenseKeyStates here. Its stored Value is
            // deserialized into the returned key.
            return new ApplicationLicense()
            {
                ID = licenseKeyItem.Id,
                Comment = licenseKeyItem.Comment,
                Guid = licenseKeyItem.Guid,
                Key = Transformation.DeSerialize<IApplicationLicenseKey>(licenseKeyItem.Value)

            };
        }
        #endregion
    }
}
