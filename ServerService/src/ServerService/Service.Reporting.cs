/*
 * Builds an applications usage report for a date range, optionally for one user. It resolves the
 * user's name, fetches executions, and groups them per application. When unused applications are
 * not hidden, it also appends the applications with no executions, so the report lists all of
 * them.
 */
using CommandLine;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Serilog;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Applications;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service 
    {
        #region Applications report 

        public async Task<ApplicationsReportDTO> GetApplicationsReportAsync(ApplicationsReportFilterDTO filters)
        {
            var report = new ApplicationsReportDTO();
            report.DateFrom = filters.DateFrom;
            report.DateTo = filters.DateTo;

            List<ApplicationInfoDTO> applications = null;

            using (var db = GetDbNonProxyContext())
            {
                // A UserId that matches no member stops the report with EntityNotFoundException
                // instead of returning an unfiltered result.
                if (filters.UserId != null)
                {
                    var user = db.UsersMember.Where(a => a.Id == filters.UserId.Value).FirstOrDefault();
                    if (user != null)
                    {
                        report.UserId = filters.UserId;
                        report.UserName = user.Username;
                    }
                    else
                        throw new EntityNotFoundException(filters.UserId.Value, typeof(UserMember));
                }

                if (!filters.HideUnused)
                {
                    // The full application list is loaded only when unused applications must be
                    // shown; otherwise it stays null and the later block that reads it is skipped.
                    applications = db.Applications.Select(a => new ApplicationInfoDTO 
                    { 
                        ApplicationId = a.Id, 
                        ApplicationName = a.Title 
                    }).OrderBy(a=>a.ApplicationName).ToList();
                }
            }

            var executions = await this.GetApplicationsExecutions(filters, null, filters.UserId);
            report.Applications = this.GroupExecutionsByApplication(executions);

            if (!filters.HideUnused)
            {
                // With apps A, B and C and executions only for A, A's grouped entry stays first. B
                // and C are then appended in name order with only their id and title set.
                report.Applications = report.Applications.Where(a => a.TotalExecutions > 0).ToList();

                var appIds = report.Applications.Select(a => a.ApplicationId).ToList();
                applications.Where(a => !appIds.Contains(a.ApplicationId)).ToList().ForEach(app =>
                {
                    report.Applications.Add(app);
                });
            }

            return report;
        }

        #endregion 
    }
}
