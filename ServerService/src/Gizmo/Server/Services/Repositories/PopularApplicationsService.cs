/*
 * Ranks applications by their total recorded run time, taken from the app statistics rows. The
 * rows can be narrowed to one user and to sessions that start at or after a given date. The query
 * is built on a fresh non-proxy context: rows are grouped by application, the spans in each group
 * are summed, the groups are sorted and cut to the filter's limit, and then the query runs once
 * against the database.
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
using Gizmo.Server.Services.Repositories;

namespace Gizmo.Server.Services.Repositories
{
    [Register(typeof(IPopularApplicationsService))]
    public sealed class PopularApplicationsService : IPopularApplicationsService
    {
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        private readonly ILogger _logger;
        private readonly IDatabaseLogService _databaseLog;
        public PopularApplicationsService(IGizmoDbContextProviderConcrete dbContextProvider, IDatabaseLogService
            databaseLogService, ILogger<PopularApplicationsService> logger)
        {
            _dbContextProvider = dbContextProvider;
            _databaseLog = databaseLogService;
            _logger = logger;
        }
        private ILogger Logger => _logger;
        public async Task<IEnumerable<PopularApplicationModel>> GetPopularApplicationsAsync(PopularApplicationsFilter filter, CancellationToken ct = default)
        {
            // The context is disposed when the method returns, so the query has to be materialized
            // before that, which the ToListAsync call does.
            using var context = _dbContextProvider.GetDbNonProxyContext();

            IQueryable<AppStat> appStats = context.AppStats.AsQueryable();

            // Each filter is added only when its value is set; with both null, every stat row
            // counts toward the ranking.
            if (filter.UserId != null)
            {
                appStats = appStats.Where(a => a.UserId == filter.UserId.Value);
            }

            if (filter.DateFrom != null)
            {
                appStats = appStats.Where(a => a.StartTime >= filter.DateFrom.Value);
            }

            // Groups are sorted by summed Span, largest first. For example, app 5 with spans 10
            // and 20 (30 in total) ranks above app 7 with one span of 25. Take then keeps only the
            // first Limit groups after sorting.
            var query = appStats.GroupBy(a => a.AppId)
                                .OrderByDescending(group => group.Sum(a => a.Span))
                                .Select(group => new PopularApplicationModel
                                {
                                    Id = group.Key,
                                    TotalExecutionTime = group.Sum(a => a.Span)
                                })
                                .Take(filter.Limit);

            List<PopularApplicationModel> popularExecutables = await query.ToListAsync();

            return popularExecutables;
        }
    }
}
