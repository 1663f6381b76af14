/*
 * Provides receipt output operations on the partial Service class as private async wrappers. Each
 * passes its arguments by position to the matching gizmoRepository method and awaits its
 * ReceiptGenerateResult. The wrappers keep no state and add no logic, so any exception from the
 * repository reaches the caller unchanged. They differ only in target: a named printer, a chosen
 * PrintFormat, or a PDF or image at an output path.
 */
using Gizmo;
using System;
using System.ComponentModel.Composition;
using System.Net.Http;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Serilog.Events;

using Gizmo.Server;
using Gizmo.Server.Services;
using System.Text.Json;
using Gizmo.Server.Models;
using Gizmo.Server.Services.Repositories;
using Gizmo.DAL.Entities;
using System.Threading.Tasks.Dataflow;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Authorization;
using static Org.BouncyCastle.Math.EC.ECCurve;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository
                                  , IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService
                                  , Gizmo.DAL.IGizmoDbContextProvider
                                  , IReportsService
                                  , IBackupService
                                  , ISettingsService
                                  , Gizmo.DAL.IDBRepository
                                  , Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete
                                  , IEventSource
                                  , IClientEventMessageProcessorService
                                  , IDatabaseLogService
                                  , IDatabaseTransactionsService




    {
        /// <summary>
        /// Sends the bills to the repository's print path with the printer name. When callers omit
        /// them, deviceBalanceID defaults to 0 and both receipt flags default to false.
        /// </summary>
        private async Task<ReceiptGenerateResult> PrintReceipt(IEnumerable<Gizmo.Web.Api.Models.Bill> bills, PrintFormat format, string path, string tempPath,string printerName, int deviceBalanceID = 0, bool isRedocument = false , bool isAdditionalReceipt = false)
        {
            // Arguments are passed by position, so their order must match the repository
            // signature. Swapping the two adjacent bool flags would still compile but swap their
            // meaning.
            return await gizmoRepository.PrintReceipt(bills, format, path, tempPath, printerName, deviceBalanceID, isRedocument , isAdditionalReceipt);
        }

        /// <summary>
        /// Like PrintReceipt, but takes a format and output paths with no target printer.
        /// </summary>
        private async Task<ReceiptGenerateResult> GenerateReceipt(IEnumerable<Gizmo.Web.Api.Models.Bill> bills, PrintFormat format, string path, string tempPath, int deviceBalanceID = 0 , bool isRedocument = false, bool isAdditionalReceipt = false)
        {
            return await gizmoRepository.GenerateReceipt(bills, format, path, tempPath, deviceBalanceID , isRedocument , isAdditionalReceipt);
        }
        /// <summary>
        /// SilentPrint sits between deviceBalanceID and isRedocument. A caller that sets either
        /// later flag by position must therefore also supply SilentPrint.
        /// </summary>
        private async Task<ReceiptGenerateResult> CreateReceiptPdf(IEnumerable<Gizmo.Web.Api.Models.Bill> bills, string output_path, string tempPath, string printerName, int deviceBalanceID = 0 , bool SilentPrint = false, bool isRedocument = false, bool isAdditionalReceipt = false)
        {
            return await gizmoRepository.CreateReceiptPdf(bills, output_path, tempPath,printerName, deviceBalanceID, SilentPrint , isRedocument , isAdditionalReceipt);
        }

        private async Task<ReceiptGenerateResult> GenerateReceiptPdf(IEnumerable<Gizmo.Web.Api.Models.Bill> bills, string output_path, string tempPath, int deviceBalanceID = 0, bool isRedocument = false , bool isAdditionalReceipt = false)
        {
            return await gizmoRepository.GenerateReceiptPdf(bills, output_path, tempPath, deviceBalanceID , isRedocument , isAdditionalReceipt);
        }
        /// <summary>
        /// isRecendocument fills the same position that the other wrappers use for isRedocument.
        /// </summary>
        private async Task<ReceiptGenerateResult> GenerateReceiptImage(IEnumerable<Gizmo.Web.Api.Models.Bill> bills, string output_path, string tempPath, int deviceBalanceID = 0, bool isRecendocument = false , bool isAdditionalReceipt = false)
        {
            return await gizmoRepository.GenerateReceiptImage(bills, output_path, tempPath, deviceBalanceID , isRecendocument , isAdditionalReceipt);
        }
    }
}
