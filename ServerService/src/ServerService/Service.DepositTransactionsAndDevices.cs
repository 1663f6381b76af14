/*
 * Exposes deposit transactions and devices to the web API by reading entities through a non-proxy
 * context, filtering and paginating them, and mapping them to API models. Creating a deposit
 * validates the user (and for deposits the payment method) in a short-lived context, then hands
 * off to DepositAdd or DepositWithdrawAsync. Voiding a deposit payment runs as one serializable
 * transaction: it flags the payment and deposit payment, records a void and a refund, withdraws
 * the refunded amount from the user's deposit, saves, prints a fiscal receipt, and only then
 * commits and raises the cached events. Device methods handle only the HDMI device type.
 */
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using SharedLib;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Device = Gizmo.DAL.Entities.Device;
using DeviceHost = Gizmo.DAL.Entities.DeviceHost;
using Microsoft.Extensions.Hosting;
using Gizmo.Server.Services.Reports;
using Web = Gizmo.Web;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        #region Deposits

        #region Converters

        /// <summary>
        /// Copies the shared transaction fields; a null CreatedById becomes operator 0.
        /// PaymentMethodId is not set here, so each caller fills it in by transaction type.
        /// </summary>
        private Gizmo.Web.Api.Models.DepositTransactionModel DepositTransactionEntityToDTO(DepositTransaction depositTransaction)
        {
            var dto = new Gizmo.Web.Api.Models.DepositTransactionModel
            {
                Id = depositTransaction.Id,
                Date = depositTransaction.CreatedTime,
                UserId = depositTransaction.UserId,
                Type = depositTransaction.Type,
                Amount = depositTransaction.Amount,
                Balance = depositTransaction.Balance,
                OperatorId = depositTransaction.CreatedById ?? 0,
                ShiftId = depositTransaction.ShiftId,
                RegisterId = depositTransaction.RegisterId
            };
            return dto;
        }

        #endregion

        /// <summary>
        /// Both date bounds are inclusive and all given filters combine with AND. Each page row of
        /// type DepositPayment costs one extra query to find its payment method, so page size
        /// drives the number of round trips.
        /// </summary>
        public async Task<Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.DepositTransactionModel>> GetDepositTransactionsAsync(Gizmo.Web.Api.Models.DepositTransactionsFilter filter)
        {
            using var cx = GetDbNonProxyContext();
            var queryEntity = cx.DepositTransactions.AsQueryable();

            if (filter.DateFrom.HasValue)
            {
                queryEntity = queryEntity.Where(a => a.CreatedTime >= filter.DateFrom.Value);
            }
            if (filter.DateTo.HasValue)
            {
                queryEntity = queryEntity.Where(a => a.CreatedTime <= filter.DateTo.Value);
            }
            if (filter.UserId.HasValue)
            {
                queryEntity = queryEntity.Where(a => a.UserId == filter.UserId.Value);
            }

            // PaginateAsync applies the filter's paging; its PrevCursor and NextCursor are copied
            // unchanged onto the returned list.
            var result = await queryEntity.PaginateAsync<DepositTransaction, Gizmo.Web.Api.Models.DepositTransactionModel>(filter);
            var dtos = new List<Gizmo.Web.Api.Models.DepositTransactionModel>();
            foreach (var item in result.Data)
            {
                var dto = DepositTransactionEntityToDTO(item);

                // PaymentMethodId rule: a DepositPayment takes the linked payment's method when a
                // DepositPayment row exists, otherwise it stays as mapped; a DepositWithdrawal
                // gets -1; every other type gets null.
                if (item.Type == SharedLib.DepositTransactionType.DepositPayment)
                {
                    // Include loads Payment in the same query so PaymentMethodId can be read
                    // without a second lookup.
                    var depositpaymentEntity = await cx.DepositPayments.Include(a => a.Payment).Where(a => a.DepositTransactionId == item.Id).FirstOrDefaultAsync();
                    if (depositpaymentEntity is not null)
                    {
                        dto.PaymentMethodId = depositpaymentEntity.Payment.PaymentMethodId;
                    }
                }
                else if (item.Type == SharedLib.DepositTransactionType.DepositWithdrawal)
                {
                    dto.PaymentMethodId = -1;
                }
                else
                {
                    dto.PaymentMethodId = null;
                }

                dtos.Add(dto);
            }

            return new Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.DepositTransactionModel>(dtos) { PrevCursor = result.PrevCursor, NextCursor = result.NextCursor };
        }

        /// <summary>
        /// Despite the nullable return type, a missing id throws EntityNotFoundException rather
        /// than returning null. PaymentMethodId follows the same per-type rule as the list method.
        /// </summary>
        public async Task<Gizmo.Web.Api.Models.DepositTransactionModel?> GetDepositTransactionByIdAsync(int id)
        {
            using var cx = GetDbNonProxyContext();
            var queryEntity = cx.DepositTransactions.Where(a => a.Id == id);
            var entity = await queryEntity.FirstOrDefaultAsync();

            if (entity is null)
            {
                throw new EntityNotFoundException(id, typeof(Gizmo.Web.Api.Models.DepositTransactionModel));
            }

            var dto = DepositTransactionEntityToDTO(entity);

            if (entity.Type == SharedLib.DepositTransactionType.DepositPayment)
            {
                var depositpaymentEntity = await cx.DepositPayments.Include(a => a.Payment).Where(a => a.DepositTransactionId == entity.Id).FirstOrDefaultAsync();
                if (depositpaymentEntity is not null)
                {
                    dto.PaymentMethodId = depositpaymentEntity.Payment.PaymentMethodId;
                }
            }
            else if (entity.Type == SharedLib.DepositTransactionType.DepositWithdrawal)
            {
                dto.PaymentMethodId = -1;
            }
            else
            {
                dto.PaymentMethodId = null;
            }

            return dto;
        }

        /// <summary>
        /// Amounts of zero or below are rejected before any database access, e.g. Amount 0 throws
        /// DepositException with NothingToProcess.
        /// </summary>
        public async Task<Gizmo.Web.Api.Models.CreateResult?> CreateDepositTransactionAsync(Gizmo.Web.Api.Models.DepositTransactionModelCreate depositTransaction)
        {
            if (depositTransaction.Amount <= 0)
            {
                throw new DepositException(DepositExceptionErrorCode.NothingToProcess);
            }

            switch (depositTransaction.Type)
            {
                case DepositTransactionType.Deposit:
                    {
                        // validate
                        {
                            // The validation context lives in its own block so it is disposed
                            // before DepositAdd runs.
                            using var cx = GetDbNonProxyContext();

                            var userExists = await cx.Users.Where(a => a.Id == depositTransaction.UserId).AnyAsync();
                            if (!userExists)
                            {
                                throw new EntityNotFoundException(depositTransaction.UserId, typeof(Gizmo.Web.Api.Models.UserModel));
                            }

                            // The payment method is checked only when supplied; an absent one is
                            // passed on as -1.
                            if (depositTransaction.PaymentMethodId.HasValue)
                            {
                                var paymentMethodExists = await cx.PaymentMethods.Where(a => a.Id == depositTransaction.PaymentMethodId).AnyAsync();
                                if (!paymentMethodExists)
                                {
                                    throw new EntityNotFoundException(depositTransaction.PaymentMethodId.Value, typeof(Gizmo.Web.Api.Models.PaymentMethodModel));
                                }
                            }
                        }

                        // A null result from DepositAdd is passed back to the caller as a null
                        // CreateResult rather than an error.
                        var depositPayment = DepositAdd(depositTransaction.UserId, depositTransaction.Amount, depositTransaction.PaymentMethodId ?? -1, depositTransaction.ReceiptOverride);

                        if (depositPayment == null)
                        {
                            return null;
                        }
                        else
                        {
                            return new Gizmo.Web.Api.Models.CreateResult { Id = depositPayment.Id };
                        }
                    }
                // Withdrawals validate only the user; the payment method id is passed through
                // unchecked, defaulting to -1.
                case DepositTransactionType.Withdrawal:
                    {
                        {
                            using var cx = GetDbNonProxyContext();

                            var userExists = await cx.Users.Where(a => a.Id == depositTransaction.UserId).AnyAsync();
                            if (!userExists)
                            {
                                throw new EntityNotFoundException(depositTransaction.UserId, typeof(Gizmo.Web.Api.Models.UserModel));
                            }
                        }

                        // A fresh CancellationToken cannot be cancelled, so the withdrawal always
                        // runs to completion.
                        var depositTransactionEntity = await DepositWithdrawAsync(depositTransaction.UserId, depositTransaction.Amount, depositTransaction.PaymentMethodId ?? -1, depositTransaction.ReceiptOverride, new CancellationToken());

                        if (depositTransactionEntity == null)
                        {
                            return null;
                        }
                        else
                        {
                            return new Gizmo.Web.Api.Models.CreateResult { Id = depositTransactionEntity.Id };
                        }
                    }
                // Any type other than Deposit or Withdrawal is rejected as an invalid property.
                default:
                    {
                        throw new InvalidPropertyException(nameof(depositTransaction.Type), "Cannot create deposit transaction of the specified type.");
                    }
            }
        }

        /// <summary>
        /// A missing refund method defaults to -1; methods -3 and -4 are rejected before a context
        /// is opened.
        /// </summary>
        public async Task VoidDepositPaymentAsync(int depositPaymentId, Gizmo.Web.Api.Models.DepositRefundOptions refundOptions)
        {
            var refundPaymentMethodId = refundOptions.RefundMethodId ?? -1;
            if (refundPaymentMethodId == -3 || refundPaymentMethodId == -4)
            {
                throw new PaymentException(PaymentExceptionErrorCode.PaymentMethodNotRefundable, refundPaymentMethodId);
            }

            {
                using var cx = GetDbNonProxyContext();

                // Serializable isolation keeps the voided check, the flag updates and the balance
                // withdrawal from interleaving with other writes to the same rows.
                using var trx = cx.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
                try
                {
                    // Entity events are held back while the transaction is open and are raised
                    // only after the commit.
                    cx.IsEventsCached = true;

                    // The register and shift returned here are stamped on both the void record and
                    // the refund record.
                    var (registerId, shiftId) = EnsureRegisterAndShift(cx);

                    var depositPayment = await cx.DemandFindEntityAsync<DepositPayment>(depositPaymentId);

                    // A payment that is already voided throws, so the same payment cannot be
                    // refunded twice through this path.
                    if (depositPayment.IsVoided)
                    {
                        throw new DepositException(DepositExceptionErrorCode.PaymentAlreadyVoided);
                    }

                    // The entry is kept so the changed columns can be flagged as modified
                    // explicitly below.
                    var depositPaymentEntry = cx.Entry<DepositPayment>(depositPayment);

                    // Payment is loaded explicitly because its amount, flags and entry are needed
                    // below.
                    await cx.Entry(depositPayment).Reference(x => x.Payment).LoadAsync();
                    var paymentEntry = cx.Entry<Payment>(depositPayment.Payment);

                    // By default the whole payment amount is refunded; a given amount is rounded
                    // to two places with the default midpoint-to-even rule, e.g. 12.345 becomes
                    // 12.34. A zero or negative amount throws.
                    decimal refundedAmount = depositPayment.Payment.Amount;
                    if (refundOptions.Amount.HasValue)
                    {
                        if (refundOptions.Amount.Value <= 0)
                        {
                            throw new ArgumentException(nameof(refundOptions.Amount));
                        }
                        refundedAmount = Math.Round(refundOptions.Amount.Value, 2);
                    }

                    // The user id is taken from the stored deposit payment, not from the request.
                    var userId = depositPayment.UserId;

                    // RefundStatus is set to Completely whatever refundedAmount is.
                    depositPayment.IsVoided = true;
                    depositPayment.RefundedAmount = refundedAmount;
                    depositPayment.RefundStatus = RefundStatus.Completely;

                    depositPayment.Payment.IsVoided = true;
                    depositPayment.Payment.RefundedAmount = refundedAmount;
                    depositPayment.Payment.RefundStatus = RefundStatus.Completely;

                    // Flagging each property as modified makes sure these columns appear in the
                    // UPDATE for both entities.
                    depositPaymentEntry.Property(x => x.IsVoided).IsModified = true;
                    depositPaymentEntry.Property(x => x.RefundedAmount).IsModified = true;
                    depositPaymentEntry.Property(x => x.RefundStatus).IsModified = true;

                    paymentEntry.Property(x => x.IsVoided).IsModified = true;
                    paymentEntry.Property(x => x.RefundedAmount).IsModified = true;
                    paymentEntry.Property(x => x.RefundStatus).IsModified = true;

                    var depositPaymentVoid = new VoidDepositPayment
                    {
                        DepositPaymentId = depositPaymentId,
                        ShiftId = shiftId,
                        RegisterId = registerId
                    };
                    // The void record is added to the same context, so it is saved together with
                    // the flag changes.
                    cx.DepositPaymentVoids.Add(depositPaymentVoid);


                    // withhold balance from session if specified
                    var withholdFromSessionBalance = Configuration.Service.General.WithholdUnpaidSessionDeposits;//-V3105

                    // create a deposit withdrawal
                    var depositWithdrawal = await DepositTransactionAsync(userId, refundedAmount, SharedLib.DepositTransactionType.DepositWithdrawal, cx, true, true, withholdFromSessionBalance, new CancellationToken());

                    // The refund needs depositWithdrawal.Id, which is why the withdrawal is
                    // created first. It ties together the withdrawal transaction, the original
                    // payment and the refund method.
                    var depositPaymentRefund = new RefundDepositPayment
                    {
                        Amount = refundedAmount,
                        DepositTransactionId = depositWithdrawal.Id,
                        RefundMethodId = refundPaymentMethodId,
                        ShiftId = shiftId,
                        RegisterId = registerId,
                        DepositPaymentId = depositPayment.Id,
                        PaymentId = depositPayment.PaymentId
                    };

                    cx.DepositPaymentRefunds.Add(depositPaymentRefund);

                    // Saving before printing assigns depositPaymentRefund.Id, which the receipt
                    // call needs; the data stays uncommitted until trx.Commit.
                    await cx.SaveChangesAsync();

                    // The receipt is printed on the same context and transaction, so an exception
                    // here rolls back the whole void.
                    await PrintFiscalReceiptWithinDbTransactionAsync(depositPaymentRefund.Id, FiscalReceiptType.Void, refundOptions.ReceiptOverride, true, true, cx, new CancellationToken());

                    // Committing precedes the event flush so listeners only see changes that are
                    // persisted.
                    trx.Commit();

                    cx.IsEventsCached = false;
                    cx.RaiseEventCache();
                }
                catch
                {
                    // Any failure, from validation to printing, undoes every change made in this
                    // transaction and rethrows the original exception.
                    trx.Rollback();
                    throw;
                }
            }
        }


        #endregion

        #region Device

        #region Converters

        /// <summary>
        /// DeviceType starts as Hdmi for every device; HdmiDevice is filled in only when the entity
        /// is a DeviceHdmi, so other subclasses come back with it unset.
        /// </summary>
        private static Gizmo.Web.Api.Models.DeviceModel DeviceEntityToDTO(Device device)
        {
            var dto = new Gizmo.Web.Api.Models.DeviceModel
            {
                Id = device.Id,
                IsEnabled = device.IsEnabled,
                Name = device.Name,
                DeviceType = Gizmo.DeviceType.Hdmi
            };

            if (device is DeviceHdmi)
            {
                dto.DeviceType = Gizmo.DeviceType.Hdmi;
                dto.HdmiDevice = new Gizmo.Web.Api.Models.DeviceModelHdmi
                {
                    UniqueId = (device as DeviceHdmi).UniqueId
                };
            }

            return dto;
        }

        /// <summary>
        /// Only the Hdmi type is accepted; any other value throws NotSupportedException. The Id is
        /// copied only when the model carries an integer identifier, otherwise it keeps its
        /// default.
        /// </summary>
        private static Device DeviceDTOToEntity(Gizmo.Web.Api.Models.Abstractions.IDeviceModel device, Gizmo.DeviceType deviceType)
        {
            var entity = new DeviceHdmi();

            if (deviceType != Gizmo.DeviceType.Hdmi) throw new NotSupportedException();

            if (deviceType == Gizmo.DeviceType.Hdmi)
            {
                entity.UniqueId = device.HdmiDevice.UniqueId;
            }

            if (device is Gizmo.Web.Api.Models.Abstractions.IModelIntIdentifier identifier)
            {
                entity.Id = identifier.Id;
            }

            entity.Name = device.Name;
            entity.IsEnabled = device.IsEnabled;

            return entity;
        }

        #endregion

        /// <summary>
        /// A DeviceType of Hdmi narrows the query to DeviceHdmi rows; any other type value applies
        /// no filter at all.
        /// </summary>
        public async Task<Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.DeviceModel>> DeviceGetAsync(Gizmo.Web.Api.Models.DevicesFilter filter)
        {
            using var cx = GetDbNonProxyContext();
            var queryEntity = cx.Devices.AsQueryable();

            if (filter.DeviceType.HasValue)
            {
                switch (filter.DeviceType.Value)
                {
                    case Gizmo.DeviceType.Hdmi:
                        queryEntity = queryEntity.Where(a => a is DeviceHdmi);
                        break;
                }
            }

            var result = await queryEntity.PaginateAsync<Device, Gizmo.Web.Api.Models.DeviceModel>(filter);
            var dtos = result.Data.Select(entity => DeviceEntityToDTO(entity)).ToList();

            return new Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.DeviceModel>(dtos) { PrevCursor = result.PrevCursor, NextCursor = result.NextCursor };
        }

        /// <summary>
        /// Each supplied id narrows the query and all of them combine with AND; with no filters
        /// every device-host link is paged.
        /// </summary>
        public async Task<Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.DeviceHostModel>> DeviceHostGetAsync(Gizmo.Web.Api.Models.DeviceHostFilter filter)
        {
            using var cx = GetDbNonProxyContext();
            var queryEntity = cx.DevicesHosts.AsQueryable();

            if (filter.Id.HasValue)
            {
                queryEntity = queryEntity.Where(deviceHost => deviceHost.Id == filter.Id);
            }
            if (filter.HostId.HasValue)
            {
                queryEntity = queryEntity.Where(deviceHost => deviceHost.HostId == filter.HostId);
            }
            if (filter.DeviceId.HasValue)
            {
                queryEntity = queryEntity.Where(deviceHost => deviceHost.DeviceId == filter.DeviceId);
            }

            var result = await queryEntity.PaginateAsync<DeviceHost, Gizmo.Web.Api.Models.DeviceHostModel>(filter);
            // Only the three id fields are projected; no related device or host data is loaded.
            var dtos = result.Data.Select(deviceHost => new Gizmo.Web.Api.Models.DeviceHostModel { Id = deviceHost.Id, DeviceId = deviceHost.DeviceId, HostId = deviceHost.HostId }).ToList();
            return new Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.DeviceHostModel>(dtos) { PrevCursor = result.PrevCursor, NextCursor = result.NextCursor };
        }

        public async Task<Gizmo.Web.Api.Models.CreateResult> DeviceCreateAsync(Gizmo.Web.Api.Models.DeviceModelCreate device)
        {
            // Conversion runs first, so an unsupported device type throws before any context is
            // opened.
            var entity = DeviceDTOToEntity(device, device.DeviceType);

            using var cx = GetDbNonProxyContext();

            // validate
            {
                // Names must match an existing device exactly to count as a duplicate; the check
                // spans all device types.
                var hasError = await cx.Devices.Where(e => e.Name == device.Name).AnyAsync();
                if (hasError)
                {
                    throw new NonUniqueEntityValueException(nameof(device.Name), device.Name, typeof(Gizmo.Web.Api.Models.DeviceModelCreate));
                }

                // The HDMI unique id must not already exist on any HDMI device; this reads
                // device.HdmiDevice, which conversion also relies on.
                var hasDeviceError = await cx.DevicesHdmi.Where(e => e.UniqueId == device.HdmiDevice.UniqueId).AnyAsync();
                if (hasDeviceError)
                {
                    throw new NonUniqueEntityValueException(nameof(device.HdmiDevice.UniqueId), device.HdmiDevice.UniqueId, typeof(Gizmo.Web.Api.Models.DeviceModelCreate));
                }
            }

            // insert
            cx.Devices.Add(entity);

            await cx.SaveChangesAsync();

            // The generated Id is available on the entity only after SaveChangesAsync has
            // completed.
            return new Gizmo.Web.Api.Models.CreateResult { Id = entity.Id };
        }

        #endregion
    }
}
