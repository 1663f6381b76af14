/*
 * Reads lookup lists and report data from the database for the service's reporting endpoints.
 * Every method that queries the database opens its own context through GetDbNonProxyContext and
 * disposes it when the method returns, so calls share no state. Application usage is built in two
 * steps. GetApplicationsExecutions loads finished executions and attaches user, executable and
 * license details. GroupExecutionsByApplication then folds those rows into per-application totals.
 * The shifts log report is passed on to GenerateShiftsLogReportDataAsync.
 */
using CommandLine;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

using Gizmo.DAL.Contexts;
using Gizmo.Server.Services.Repositories;
using Serilog;

using Gizmo.Server;
using Gizmo.DAL.Entities;
using Gizmo.Server.Models;
using static Gizmo.Shared.Constants;
using static Serilog.Log;
using Gizmo.DAL;
using Gizmo.Web.Api.Models;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Applications;
using ReportEngine.Converters;
using Serilog.Context;
using ServerService.Reporting.Reports.Shifts;
using Microsoft.AspNetCore.Mvc.Formatters;
using System.Security.Policy;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Returns applications as id/title pairs sorted by title: all of them, or, when
        /// onlyWithLicenses is true, only those owning at least one executable that has a license.
        /// </summary>
        public async Task<List<ListItemDTO>> GetApplicationsAsync(bool onlyWithLicenses)
        {
            using var cx = GetDbNonProxyContext();

            if (onlyWithLicenses)
            {
                // First round trip joins licenses to their executables and keeps the distinct
                // owning application ids. Materializing the list lets the second query filter on
                // it with Contains.
                var applicationList = await cx.AppExeLicense
                    .Join(cx.AppExes, license => license.AppExeId, exe => exe.Id, (license, exe) => exe.AppId)
                    .Distinct()
                    .ToListAsync();

                // Applications whose id is not in the licensed list are dropped, so no licenses at
                // all yields an empty result.
                return await cx.Applications
                    .Where(a => applicationList.Contains(a.Id))
                    .OrderBy(a => a.Title)
                    .Select(a => new ListItemDTO
                    {
                        Id = a.Id,
                        Name = a.Title
                    })
                    .ToListAsync();
            }

            return await cx.Applications
                .OrderBy(a => a.Title)
                .Select(a => new ListItemDTO
                {
                    Id = a.Id,
                    Name = a.Title
                })
                .ToListAsync();
        }

        /// <summary>
        /// License id/name pairs sorted by name, with no filtering.
        /// </summary>
        public async Task<List<ListItemDTO>> GetLicensesAsync()
        {
            using var cx = GetDbNonProxyContext();

            return await cx.Licenses
                            .OrderBy(a => a.Name)
                            .Select(a => new ListItemDTO
                            {
                                Id = a.Id,
                                Name = a.Name
                            })
                            .ToListAsync();
        }

        /// <summary>
        /// Lists members not marked deleted.
        /// </summary>
        public async Task<List<ListItemDTO>> GetActiveMembersAsync()
        {
            using var cx = GetDbNonProxyContext();
            // The display name puts the surname first to match the sort order (surname, then first
            // name), joined by a single space.
            return await cx.UsersMember
                .Where(a => a.IsDeleted == false)
                .OrderBy(u => u.Surname)
                .ThenBy(u => u.FirstName)
                .Select(m => new ListItemDTO
                {
                    Id = m.Id,
                    Name = m.Surname + " " + m.FirstName
                })
                .ToListAsync();
        }

        /// <summary>
        /// Autocomplete lookup that keeps members neither deleted nor blocked whose nickname
        /// contains the given text. The label shows the nickname, then first name and surname in
        /// parentheses.
        /// </summary>
        public async Task<List<AutocompleteListItemDTO>> GetUsersByUsernameAsync(string username)
        {
            using var cx = GetDbNonProxyContext();
            return await cx.UsersMember
                .Where(u => u.IsDeleted == false && u.IsBlocked == false && u.NickName.Contains(username))
                .OrderBy(u => u.NickName)
                .Select(u => new AutocompleteListItemDTO
                {
                    value = u.Id,
                    label = $"{u.NickName} ({u.FirstName} {u.Surname})"
                })
                .ToListAsync();
        }

        /// <summary>
        /// Returns true only when the input passes phone parsing and some non-deleted member's
        /// mobile phone ends with the parsed number. Input that fails parsing returns false without
        /// opening a context.
        /// </summary>
        public async Task<bool> CheckUsersByPhoneAsync(string phone)
        {
            if (Gizmo.Server.Validaton.IsValidMobilePhoneWithParse(phone, string.Empty, out string parsedMobilePhone))
            {
                using var cx = GetDbNonProxyContext();
                // Matching on the suffix means a stored number with extra leading digits still
                // matches the parsed number.
                var exist = await cx.UsersMember
                .Where(user => user.IsDeleted == false)
                .Where(userMember => userMember.MobilePhone.EndsWith(parsedMobilePhone))
                .AnyAsync();

                if (exist)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Non-deleted hosts as id/name pairs sorted by name.
        /// </summary>
        public async Task<List<ListItemDTO>> GetHostsAsync()
        {
            using var cx = GetDbNonProxyContext();

            return await cx.Hosts
                            .Where(a => a.IsDeleted == false)
                            .OrderBy(a => a.Name)
                            .Select(a => new ListItemDTO
                            {
                                Id = a.Id,
                                Name = a.Name
                            })
                            .ToListAsync();
        }

        public async Task<ShiftsLogReportDTO> GetShiftsLogReportAsync(ShiftsLogReportFilterDTO filters)
        {
            // Logs the method name, then hands off to the shifts log builder.
            Serilog.Log.Information(nameof(GetShiftsLogReportAsync));
            return await GenerateShiftsLogReportDataAsync(filters);
        }

        /// <summary>
        /// Loads finished application executions in a date range, optionally narrowed to one
        /// application and/or one user, and attaches user, executable and license details to each
        /// row.
        /// </summary>
        private async Task<List<ExecutableExecutionInfoDTO>> GetApplicationsExecutions(DateRangeReportFilterBaseDTO filters,
                                                                                       int? applicationId, int? userId)
        {
            using var cx = GetDbNonProxyContext();
            // Both range ends are inclusive, and a null applicationId or userId turns that filter
            // off. Executions without a StopTime are skipped, which keeps StopTime.Value from
            // failing. SpanInMinutes is Span divided by BILL_CYCLE_SECONDS.
            var appExecutions = await
                         cx.AppExeExecutions
                                .Where(a => a.CreatedTime >= filters.DateFromUtc && a.CreatedTime <= filters.DateToUtc)
                                .Where(a => applicationId == null || a.AppExe.AppId == applicationId)
                                .Where(a => userId == null || a.UserId == userId)
                                .Where(a => a.StopTime != null)
                                .Select(a => new ExecutableExecutionInfoDTO()
                                {
                                    ApplicationId = a.AppExe.AppId ?? 0,
                                    ApplicationName = a.AppExe.Name,
                                    UserSession = a.UserSession,
                                    StartTime = a.CreatedTime,
                                    StopTime = a.StopTime.Value,
                                    UserId = a.UserId,
                                    Username = a.User.NickName,
                                    Span = a.Span,
                                    SpanInMinutes = a.Span / BILL_CYCLE_SECONDS,
                                    LicenseId = a.AppExeLicenseId,
                                    ExecutableId = a.AppExeId
                                })
                                .ToListAsync();

            // Filling lists
            var userList = appExecutions.Where(a => !a.IsGuest).Select(a => a.UserId).Distinct().ToList();
            // The three lookups below run synchronously on the same context. Each fetches only the
            // ids seen in the executions and is keyed by id, so the loop can attach details in one
            // pass. Guest executions add no ids to the user lookup.
            var users = cx.UsersMember.Where(u => userList.Contains(u.Id)).Select(u => new UserInfoModel
            {
                Id = u.Id,
                Email = u.Email,
                NickName = u.NickName,
                MobilePhone = u.MobilePhone,
                FirstName = u.FirstName,
                Surname = u.Surname
            }).ToDictionary(k => k.Id);

            var executableIds = appExecutions.Select(a => a.ExecutableId).Distinct().ToList();
            // Executable details for every distinct executable id among the executions. A missing
            // application id becomes 0, as in the main query.
            var executables = cx.AppExes.Where(a => executableIds.Contains(a.Id)).Select(a => new ExecutableExtendedInfoDTO()
            {
                Id = a.Id,
                ApplicationId = a.AppId ?? 0,
                ApplicationName = a.Name,
                ExecutableFullPath = a.ExeFullPath,
                IconPath = a.IconPath,
                ExeName = a.ExeName,
                CommonExeName = a.CommonExeName,
                CompanyName = a.CompanyName,
                FileDescription = a.FileDescription,
                LegalCopyright = a.LegalCopyright,
                Categories = new List<string>()
            }).ToDictionary(k => k.Id);


            // Only executions that carried a license contribute ids here.
            var licenseIds = appExecutions.Where(a => a.LicenseId != null).Select(a => a.LicenseId.Value).Distinct().ToList();
            var licenses = cx.AppExeLicense.Where(a => licenseIds.Contains(a.Id)).Select(a => new AppExeLicenseDTO
            {
                Id = a.Id,
                AppExeId = a.AppExeId,
                Title = a.Title,
                Description = a.Description,
                ExpirationTime = a.ExpirationTime,
                IsAdminOnly = a.IsAdminOnly,
                IsDisabled = a.IsDisabled,
                IsExpired = a.IsExpired,
                IsForAllUsers = a.IsForAllUsers,
                SpanInMinutes = a.SpanInMinutes,
                SpanOverSession = a.SpanOverSession
            }).ToDictionary(k => k.Id);

            // Filling execution infomation with additional information
            foreach (var execution in appExecutions)
            {
                // Guest executions get no user. A member id not found in the lookup also leaves
                // User unset.
                if (!execution.IsGuest)
                {
                    if (users.TryGetValue(execution.UserId, out UserInfoModel user))
                    {
                        execution.User = user;
                    }
                }

                // All executions of one executable receive the same DTO instance from the
                // dictionary, so a change made through one execution shows in all of them.
                // Categories is replaced with a new empty list on every match.
                if (executables.TryGetValue(execution.ExecutableId, out ExecutableExtendedInfoDTO executable))
                {
                    executable.Categories = new List<string>();
                    execution.Executable = executable;
                }

                if (execution.LicenseId != null)
                {
                    // A license id with no matching row leaves License unset.
                    if (licenses.TryGetValue(execution.LicenseId.Value, out AppExeLicenseDTO license))
                    {
                        execution.License = license;
                    }
                }
            }

            return appExecutions;
        }

        /// <summary>
        /// Folds executions into one row per application (id plus name), ordered by total seconds.
        /// Member and guest executions are counted separately and then merged.
        /// </summary>
        private List<ApplicationInfoDTO> GroupExecutionsByApplication(List<ExecutableExecutionInfoDTO> applicationExecutions)
        {
            // For members, unique users are distinct user ids and unique sessions are distinct
            // session ids. An execution with no session counts as session 0.
            var allGroupsLinus = applicationExecutions
                .Where(app => !app.IsGuest)
                .GroupBy(g => new { g.ApplicationId, g.ApplicationName })
                .Select(n =>
                {
                    return (new ApplicationInfoDTO
                    {
                        ApplicationId = n.Key.ApplicationId,
                        ApplicationName = n.Key.ApplicationName,
                        UniqueUsers = (n.Select(item => item.UserId)).Distinct().Count(),
                        UniqueSessions = (n.Select(item => item.UserSession?.Id ?? 0)).Distinct().Count(),
                        TotalExecutions = n.Count(),
                        TotalSeconds = n.Sum(item => item.Span),
                    });
                })
                .ToList();

            // Guests have no member to count, so each distinct session id counts as one user. All
            // guest executions without a session collapse into a single user and session 0.
            var allGroupsGuest = applicationExecutions
                .Where(app => app.IsGuest)
                .GroupBy(g => new { g.ApplicationId, g.ApplicationName })
                .Select(n =>
                {
                    return (new ApplicationInfoDTO
                    {
                        ApplicationId = n.Key.ApplicationId,
                        ApplicationName = n.Key.ApplicationName,
                        UniqueUsers = (n.Select(item => item.UserSession?.Id ?? 0)).Distinct().Count(),
                        UniqueSessions = (n.Select(item => item.UserSession?.Id ?? 0)).Distinct().Count(),
                        TotalExecutions = n.Count(),
                        TotalSeconds = n.Sum(item => item.Span),
                    });
                })
                .ToList();

            // The two lists are merged and regrouped, so an application used by both members and
            // guests gets one row with summed counts. For example, members 5, 5 and 7 in sessions
            // 10, 10 and 11, plus guests in sessions 20 and 21, give 4 users, 4 sessions and 5
            // executions.
            var allGroups = new List<ApplicationInfoDTO>();
            allGroups.AddRange(allGroupsLinus);
            allGroups.AddRange(allGroupsGuest);
            // The grand total across all applications is the base for each row's percentage.
            var totalExecutionsTime = allGroups.Sum(application => application.TotalSeconds);

            var res = allGroups
                .GroupBy(g => new { g.ApplicationId, g.ApplicationName })
                .Select(n =>
                {
                    // TotalTime and AverageDailyExecutionTime divide seconds by BILL_CYCLE_SECONDS
                    // before formatting. The average divides by summed UniqueSessions, which is at
                    // least 1 because every group holds at least one execution. The percentage is
                    // forced to zero when the grand total is zero.
                    return (new ApplicationInfoDTO
                    {
                        ApplicationId = n.Key.ApplicationId,
                        ApplicationName = n.Key.ApplicationName,

                        UniqueUsers = n.Sum(item => item.UniqueUsers),
                        UniqueSessions = n.Sum(item => item.UniqueSessions),

                        TotalExecutions = n.Sum(item => item.TotalExecutions),
                        TotalSeconds = n.Sum(item => item.TotalSeconds),
                        TotalTime = DateConverters.MinutesToHoursString((long)(n.Sum(item => item.TotalSeconds) / BILL_CYCLE_SECONDS)),
                        AverageDailyExecutionTime = DateConverters.MinutesToHoursString((long)((n.Sum(item => item.TotalSeconds) / n.Sum(item => item.UniqueSessions)) / BILL_CYCLE_SECONDS)),
                        TotalExecutionsPercentage = (totalExecutionsTime == 0) ? decimal.Zero : (decimal)((n.Sum(item => item.TotalSeconds) / totalExecutionsTime) * 100)
                    });
                })
                .OrderByDescending(app => app.TotalSeconds).ToList();

            // Largest total execution time comes first.
            return res;
        }
    }
}
