/*
 * Ranks executables by how many stat rows they have and reports each one's summed run time. The
 * rows can be limited to one user and to runs that start at or after a given date. It follows the
 * same query steps as the applications ranking, but groups by executable and orders by the number
 * of rows.
 */
using Microsoft.Extensions.Logging;
using Gizmo.Web.Api.Models;
using Gizmo.DAL.Contexts;
using Microsoft.Extensions.Configuration;
using Gizmo.DAL.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Gizmo.Server.Services.Repositories
{
    [Register(typeof(IPopularExecutablesService))]
    public sealed class PopularExecutablesService : IPopularExecutablesService
    {
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        private readonly ILogger _logger;
        private readonly IDatabaseLogService _databaseLog;
        public PopularExecutablesService(IGizmoDbContextProviderConcrete dbContextProvider, IDatabaseLogService
            databaseLogService, ILogger<PopularExecutablesService> logger)
        {
            _dbContextProvider = dbContextProvider;
            _databaseLog = databaseLogService;
            _logger = logger;
        }
        private ILogger Logger => _logger;
        public async Task<IEnumerable<PopularExecutableModel>> GetPopularExecutablesAsync(PopularExecutablesFilter filter, CancellationToken ct = default)
        {
            // The context is disposed on return, so ToListAsync must run the query before then.
            using var context = _dbContextProvider.GetDbNonProxyContext();

            IQueryable<AppStat> appStats = context.AppStats.AsQueryable();

            if (filter.UserId != null)
            {
                appStats = appStats.Where(a => a.UserId == filter.UserId.Value);
            }

            // The date check is inclusive and uses StartTime only, so a run that began before
            // DateFrom is left out even if it ended after that date.
            if (filter.DateFrom != null)
            {
                appStats = appStats.Where(a => a.StartTime >= filter.DateFrom.Value);
            }

            // Ordering is by row count, not by time. Executable 3 with three runs totalling 30
            // ranks above executable 4 with one run of 100, even though the returned
            // TotalExecutionTime is the summed Span. Groups with equal counts are given no further
            // ordering.
            var query = appStats.GroupBy(a => a.AppExeId)
                                .OrderByDescending(group => group.Count())
                                .Select(group => new PopularExecutableModel
                                {
                                    Id = group.Key,
                                    TotalExecutionTime = group.Sum(a => a.Span)
                                })
                                .Take(filter.Limit);

            List<PopularExecutableModel> popularExecutables = await query.ToListAsync();

            return popularExecutables;
        }
    }
}
