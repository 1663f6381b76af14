/*
 * Sets a name on a products report line and appends that line to a caller-supplied list, as a
 * static helper of the partial Service class.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.Hosting;
using ServerService.Reporting;
using SharedLib;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;


namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Changes its arguments in place and creates no new list.
        /// </summary>
        static List<ProductsReportLineDTO> AddLineToReport(List<ProductsReportLineDTO> data, string name, ProductsReportLineDTO productsReportLineDTO)
        {
            // Any existing Name is overwritten, and the name is set before the line is added.
            productsReportLineDTO.Name = name;
            data.Add(productsReportLineDTO);
            // Returning the same list instance, not a copy, lets callers chain several additions
            // onto one list.
            return data;
        }

    }
}
