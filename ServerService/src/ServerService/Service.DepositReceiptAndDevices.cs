/*
 * Builds fiscal printer receipts for deposit payments, works out how many minutes an HDMI device
 * may stay on from the credit of users in active sessions on its linked hosts, and links hosts to
 * devices. Each method opens or receives its own database context. The receipt builder only reads
 * data and returns receipt models without saving anything. The device methods query sessions,
 * balances and device links, and the link method writes one row.
 */
using CommandLine;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.PointOfService;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Enums.FiscalPrinters;
using Gizmo.PointOfService.Models;
using Gizmo.Server.Models;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using SharedLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Mime;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete,
                                   IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {

        /// <summary>
        /// Turns one deposit payment into exactly one receipt. Its shape depends on whether
        /// financial settings treat deposits as a taxable service or as a plain deposit. The
        /// cashier and tax system come from configuration and the payment's context.
        /// </summary>
        async Task<ReceiptGenerateResult> FinalizeDepositReceiptGenerateAsync(DefaultDbContext cx, int depositPaymentId, CancellationToken ct = default)
        {
            ThrowIfContextIsNull(cx);

            var depositPayment = await cx.DemandFindEntityAsync<DepositPayment>(depositPaymentId, ct);

            var posReceipts = new List<POSReceiptBase>();

            bool treatDepositAsService = FinancialConfiguration.TreatDepositsAsService;
            FiscalPrinterTaxSystemTypes taxSystemType = (FiscalPrinterTaxSystemTypes)FinancialConfiguration.ServicesTaxSystemType;
            // The Payment navigation is loaded explicitly so that its Amount and PaymentMethodId
            // can be read on the next lines.
            await cx.Entry(depositPayment).Reference(x => x.Payment).LoadAsync(ct);

            decimal paymentAmount = depositPayment.Payment.Amount;
            int paymentMethodId = depositPayment.Payment.PaymentMethodId;

            var cashier = await FiscalReceiptCahierAsync(depositPayment, cx, ct);

            // Collects the ids of payment methods flagged NonNumerar. The Id > 0 filter leaves out
            // methods with zero or negative ids.
            var ndPaymentMethodIds = await cx.PaymentMethods.Where(a => a.Id > 0 && a.Options.HasFlag(PaymentMethodOptionType.NonNumerar)).Select(a => a.Id).ToListAsync();

            var paymentEntries = new List<POSReceiptPaymentEntry>()
            {
                new POSReceiptPaymentEntry()
                {
                    // Method id -2 or any NonNumerar method is printed as electronic payment and
                    // everything else as cash. For example, a method with id 5 and the NonNumerar
                    // flag maps to Electronically.
                    PaymentMethod = (paymentMethodId == -2 || ndPaymentMethodIds.Contains(paymentMethodId))
                                                ? FiscalPrinterPaymentMethods.Electronically
                                                : FiscalPrinterPaymentMethods.Cash,
                    Amount = paymentAmount
                },
            };

            // As a service, the deposit becomes a sale receipt with one service line for the full
            // amount. Otherwise a dedicated deposit receipt carries only the amount.
            if (treatDepositAsService)
            {
                var orderEntries = new List<POSReceiptItemEntry>()
                {
                    new POSReceiptItemEntry()
                    {
                        // A null or empty configured name falls back to "Deposit".
                        UnitName = string.IsNullOrEmpty(FinancialConfiguration.DepositServiceName) ? "Deposit" : FinancialConfiguration.DepositServiceName,
                        UnitPrice = paymentAmount,
                        Quantity = 1,
                        ItemType = ItemEntryType.Service,
                        PaymentType = treatDepositAsService ? FiscalPrinterPaymentTypes.Advance : FiscalPrinterPaymentTypes.Payment
                    },
                };

                posReceipts.Add(new POSReceipt()
                {
                    Cashier = cashier,
                    Payments = paymentEntries,
                    Items = orderEntries,
                    ReceiptType = FiscalPrinterReceiptTypes.Sale,
                    ElectronicReceiptData = null,
                    TaxSystemType = taxSystemType
                });
            }
            else
            {
                posReceipts.Add(new POSDepositReceipt()
                {
                    Cashier = cashier,
                    Payments = paymentEntries,
                    DepositAmount = paymentAmount,
                    TaxSystemType = taxSystemType,
                    ReceiptType = FiscalPrinterReceiptTypes.Sale
                });
            }

            // Both branches add one receipt, so the result is always Success with a single-item
            // list.
            return ReceiptGenerateResult.Create(ReceiptGenerateState.Sucess, posReceipts);
        }

        /// <summary>
        /// Returns minutes to live or -1 if unlimited
        /// </summary>
        public async Task<int> DeviceGetAvailableMinutesToLiveAsync(string uniqueDeviceId, CancellationToken ct = default)
        {
            using var context = GetDbNonProxyContext();
            // Throws EntityNotFoundException when no device has this unique id. SingleOrDefault
            // also throws if more than one device shares it.
            var device = (await context.DevicesHdmi.Where(hdmiDevice => hdmiDevice.UniqueId == uniqueDeviceId).Select(a => new DeviceWithHosts()
            {
                DeviceId = a.Id,
                UniqueDeviceId = a.UniqueId,
                Hosts = a.Hosts.Select(b => b.HostId).ToList()
            }).SingleOrDefaultAsync(ct)) ?? throw new EntityNotFoundException(uniqueDeviceId, typeof(DeviceHdmi));
            // Takes sessions on any host linked to the device whose state includes Active. A user
            // with sessions on two linked hosts appears twice, which does not change the maximum
            // below.
            var userIds = (await context.Sessions.Where(a => device.Hosts.Contains(a.HostId) && a.State.HasFlag(SessionState.Active)).Select(a => new { a.HostId, a.UserId }).ToListAsync(ct)).ToList();
            device.Users = userIds.Select(a => a.UserId).ToList();
            // With no active users the loop does not run, so the result is 0.
            int res = 0;
            foreach (int userId in device.Users)
            {
                var balance = UserBalanceGet(userId);
                if (balance.AvailableCreditedTime.HasValue)
                {
                    // Keeps the largest count of billing cycles among users, plus one. For
                    // example, with 150 seconds of credit and a 60-second cycle, 150/60 truncates
                    // to 2, giving 3.
                    res = Math.Max(res, (int)(balance.AvailableCreditedTime.Value / BILL_CYCLE_SECONDS) + 1);
                }
                else
                {
                    // A user whose credited time has no value counts as unlimited. The method then
                    // returns -1 right away without checking the rest.
                    res = -1;
                    break;
                }
            }
            return res;
        }

        /// <summary>
        /// Creates the host-to-device link only when it does not exist yet. On success it returns
        /// the device's profile name as the argument, and an existing link gives Failed.
        /// </summary>
        public async Task<CreateResult> AccountSetAutomatsConfigAsync(int hostId, int deviceId, CancellationToken ct = default)
        {
            var cx = GetDbContext();
            {
                if (!await cx.DevicesHost.Where(a=>a.HostId==hostId&&a.DeviceHdmiId==deviceId).AnyAsync(ct))
                {
                    cx.DevicesHost.Add(new DeviceHost() { HostId = hostId, DeviceHdmiId = deviceId });
                    await cx.SaveChangesAsyncCore(ct);
                    // The device is reloaded with DeviceProfile included so that DeviceProfileName
                    // can be read for the result.
                    var device = await cx.DevicesHdmi.Include(a => a.DeviceProfile).FirstAsync(a => a.Id == deviceId,ct);
                    return new CreateResult() { State = CreateResultState.Success , Argument = device.DeviceProfileName };
                }
                else
                {
                    return new CreateResult(CreateResultState.Failed);
                }
            }
        }
    }
}
