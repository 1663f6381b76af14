/*
 * Ranks products by the total quantity sold on invoice lines, optionally narrowed to one user and
 * to lines created on or after a start date. The filter predicates are added to the query first,
 * then projection, grouping, summing, ordering and the limit all go to the database as one query.
 * Each call opens its own non-proxy context and disposes it when the method returns.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.Logging;

namespace Gizmo.Server.Services.Repositories
{
    [Register(typeof(IPopularProductsService))]
    public sealed class PopularProductsService : IPopularProductsService
    {
        readonly IGizmoDbContextProviderConcrete? _dbContextProvider;
        readonly ILogger _logger;
        readonly IDatabaseLogService _databaseLog;

        public PopularProductsService(IGizmoDbContextProviderConcrete dbContextProvider,
            IDatabaseLogService databaseLogService, ILogger<PopularProductsService> logger)
        {
            _dbContextProvider = dbContextProvider;
            _databaseLog = databaseLogService;
            _logger = logger;
        }

        ILogger Logger => _logger;

        public async Task<IEnumerable<PopularProductModel>> GetPopularProductsAsync(PopularProductsFilter filter, CancellationToken ct = default)
        {
            using var cx = _dbContextProvider.GetDbNonProxyContext();
            var query = cx.InvoiceLinesExtended.AsQueryable();
            // Each filter is applied only when its value is set, so a null UserId or DateFrom
            // leaves that dimension unrestricted.
            if (filter.UserId is not null)
            {
                query = query.Where(a => a.UserId == filter.UserId.Value);
            }
            if (filter.DateFrom is not null)
            {
                query = query.Where(a => a.CreatedTime >= filter.DateFrom.Value);
            }
            // Time lines contribute ProductTimeId and all other lines are cast to
            // InvoiceLineProduct for ProductId, so both kinds group under one product id. Example:
            // lines (5, qty 2), (5, qty 1), (7, qty 4) give 7→4 and 5→3 in that order, and Take
            // then keeps the first filter.Limit rows.
            var popularProductModels = await query
                .Select(invoiceLine => new
                {
                    ProductId = (invoiceLine is InvoiceLineTime ? ((InvoiceLineTime)invoiceLine).ProductTimeId : ((InvoiceLineProduct)invoiceLine).ProductId),
                    invoiceLine.Quantity
                }).GroupBy(a => a.ProductId)
                .Select(g => new PopularProductModel()
                {
                    Id = g.Key,
                    TotalPurchases = g.Sum(a => (int)a.Quantity)
                })
                .OrderByDescending(g => g.TotalPurchases)
                .Take(filter.Limit)
                .ToListAsync(ct);
            return popularProductModels;
        }
    }
}
