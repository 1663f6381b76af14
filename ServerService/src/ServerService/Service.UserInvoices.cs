/*
 * Exposes invoice reporting queries on the service by forwarding each call to the static helpers
 * in InvoicesRepositoryExtensions. Both methods pass this service instance as the helper's first
 * argument, followed by the caller's arguments unchanged and in the same order. No filtering,
 * validation or state is added here, so any change to query behaviour belongs in the helpers.
 */
using Microsoft.AspNetCore.Hosting;
using System.ComponentModel.Composition;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Microsoft.EntityFrameworkCore.Internal;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Financial;
using ServerService.Services;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Policy;
using Gizmo.DAL.Entities;
using Microsoft.AspNetCore.SignalR.Client;
using static ServerService.Reporting.Reports.Financial.InvoicesLogReportDTO;
using System.Diagnostics.Eventing.Reader;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;

namespace ServerService
{
    public partial class Service :
        IApplicationExecutablesRepository,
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
        /// <summary>
        /// Awaits the repository helper and returns its InvoicesLogReportDTO as is. Every
        /// parameter, from the operator ids through the date range and the cashier and
        /// payment-method selections to the three show flags, reaches the helper untouched, so how
        /// each one filters the result is decided there.
        /// </summary>
        public async Task<InvoicesLogReportDTO> GetUserInvoices(int operatorid, int subaccountoperatorid, DateTime datefrom, DateTime dateto, int selectedCashier, int selectedPaymentMethod, bool showNonPaid, bool showToRevenue, bool showTips)
            => await Gizmo.DAL.Repositories.InvoicesRepositoryExtensions.GetUserInvoices(this, operatorid, subaccountoperatorid, datefrom, dateto, selectedCashier, selectedPaymentMethod, showNonPaid, showToRevenue, showTips);

        /// <summary>
        /// Returns the helper's list of invoice lines unchanged. The nullable operatorId and
        /// registerId are forwarded without substitution, so a null reaches the helper as null, and
        /// any meaning given to a missing operator or register is set by the helper, not here.
        /// </summary>
        public async Task<List<InvoiceLineDTO>> GetInvoicesLogForReport(DateTime dateFrom, DateTime dateTo, int? operatorId, int? registerId)
            => await Gizmo.DAL.Repositories.InvoicesRepositoryExtensions.GetInvoicesLogForReport(this, dateFrom, dateTo, operatorId, registerId);
    }
}
