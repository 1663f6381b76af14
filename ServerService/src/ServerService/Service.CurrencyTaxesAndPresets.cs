/*
 * Reads and writes app statistics, news, monetary units, taxes and time-sale presets through
 * Entity Framework Core for the server service. Each method opens its own context with a using
 * declaration, so nothing stays tracked between calls. Single-entity updates attach the detached
 * object passed in by setting its entry state. The list-based updates reconcile a submitted list
 * against the stored rows: stored rows missing from the list are deleted, items with Id 0 are
 * inserted, and each item's list position becomes its ordering column. Filtered preset getters
 * build both the predicate and the includes from the same Filter sequence and materialize through
 * ToResultSet.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Json;
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Embedded;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ServerService
{
    /// <summary>
    /// Represents the service class, which will be used by clients to communicate with the backend (business logic)
    /// </summary>
    [Export(typeof(IGizmoService))]
    [Export(typeof(IHostService))]
    [Export(typeof(ILicenseManagmentService))]
    [Export(typeof(IConfigurableService))]
    [Export(typeof(IUserService))]
    [Export(typeof(IGizmoServiceLog))]
    [Export(typeof(IDBRepository))]
    [Export]
    [Export(typeof(IGizmoDbContextProvider))]
    [Export(typeof(IGizmoDbContextProviderConcrete))]
    public partial class Service : IApplicationExecutablesRepository
        , IProductsRepository
        , IHostedService
        , IGizmoService
        , IHostService
        , IGizmoServiceLog
        , ILicenseManagmentService
        , IConfigurableService
        , IUserService
        , IGizmoDbContextProvider
        , IReportsService
        , IBackupService
        , ISettingsService
        , IDBRepository
        , IGizmoDbContextProviderConcrete
        , IEventSource
        , IClientEventMessageProcessorService
        , IDatabaseLogService
        , IDatabaseTransactionsService
    {
        /// <inheritdoc/>
        public AppInfoContainer AppInfoContainerGet()
        {
            using var db = GetDbNonProxyContext();
            // Each of the three lists is a separate grouped query. The rating Value is Sum divided
            // by Count within each group, so three ratings totalling 14 give 14 / 3. A group
            // always has at least one row, so Count is never zero. AppStat and AppExeStat group
            // the same AppStats rows by different keys, so one stat row counts once in each.
            return new AppInfoContainer
            {
                AppRating = db.AppRatings.GroupBy(stat => stat.AppId).Select(stat => new AppRating { AppId = stat.Key, RatingsCount = stat.Count(), Value = stat.Sum(s => s.Value) / stat.Count() }).ToList(),
                AppStat = db.AppStats.GroupBy(stat => stat.AppId).Select(stat => new AppStat { AppId = stat.Key, TotalExecutions = stat.Count(), TotalSpan = stat.Sum(es => es.Span) }).ToList(),
                AppExeStat = db.AppStats.GroupBy(stat => stat.AppExeId).Select(stat => new AppExeStat { AppExeId = stat.Key, TotalExecutions = stat.Count(), TotalSpan = stat.Sum(es => es.Span) }).ToList()
            };
        }

        /// <inheritdoc/>
        public NewsEntityContainer NewsEntityContainerGet()
        {
            using var db = GetDbNonProxyContext();
            // Both tables are loaded in full and untracked, with no filtering or ordering.
            return new NewsEntityContainer
            {
                Feeds = db.Feeds.AsNoTracking().ToList(),
                News = db.News.AsNoTracking().ToList()
            };

        }

        /// <inheritdoc/>
        public AppInfoContainer AppInfoContainerGet(int userId)
        {
            using var db = GetDbNonProxyContext();
            // Same aggregates as the parameterless overload, but every query is first restricted
            // to the given user's rows. RatingsCount is therefore that user's number of ratings
            // per app, and a user with no rows gets three empty lists.
            return new AppInfoContainer
            {
                AppRating = db.AppRatings.Where(rating => rating.UserId == userId).GroupBy(rating => rating.AppId).Select(rating => new AppRating { AppId = rating.Key, RatingsCount = rating.Count(), Value = rating.Sum(s => s.Value) / rating.Count() }).ToList(),
                AppStat = db.AppStats.Where(stat => stat.UserId == userId).GroupBy(stat => stat.AppId).Select(stat => new AppStat { AppId = stat.Key, TotalExecutions = stat.Count(), TotalSpan = stat.Sum(es => es.Span) }).ToList(),
                AppExeStat = db.AppStats.Where(stat => stat.UserId == userId).GroupBy(stat => stat.AppExeId).Select(stat => new AppExeStat { AppExeId = stat.Key, TotalExecutions = stat.Count(), TotalSpan = stat.Sum(es => es.Span) }).ToList()
            };
        }

        #region CurrencyManage

        /// <inheritdoc/>
        public IEnumerable<MonetaryUnit> MonetaryUnitGet()
        {
            using var db = GetDbNonProxyContext();
            // DisplayOrder is the column that the list-based MonetaryUnitUpdate rewrites from list
            // position.
            return db.MonetaryUnits.AsNoTracking().OrderBy(x => x.DisplayOrder).ToList();
        }

        /// <inheritdoc/>
        public void MonetaryUnitAdd(MonetaryUnit entity)
        {
            ThrowIfEntityNull(entity);
            using var db = GetDbNonProxyContext();
            db.MonetaryUnits.Add(entity);
            db.SaveChanges();
        }

        /// <inheritdoc/>
        public void MonetaryUnitUpdate(MonetaryUnit entity)
        {
            ThrowIfEntityNull(entity);
            using var db = GetDbNonProxyContext();
            // Setting the state to Modified attaches the detached entity and marks all its scalar
            // properties changed, so every column is written from the passed object. If no row has
            // that Id, SaveChanges affects zero rows and throws a concurrency exception.
            db.Entry(entity).State = EntityState.Modified;
            db.SaveChanges();
        }

        /// <inheritdoc/>
        public void MonetaryUnitUpdate(IEnumerable<MonetaryUnit> entitySet)
        {
            ThrowIfEntitySetNull(entitySet);
            using var cx = GetDbContext();
            // Stored rows are read untracked. Only those whose Id is absent from the passed list
            // are attached later, so they never clash with passed items that share a key.
            var storedItems = cx.MonetaryUnits.AsNoTracking().ToList();
            var passedItems = entitySet.ToList();
            // The list must not hold two items with the same nonzero Id, because attaching both to
            // one context would conflict.
            var passedItemIds = passedItems.Select(x => x.Id);
            foreach (MonetaryUnit storedItem in storedItems)
            {
                // An empty passed list marks every stored row as Deleted.
                if (!passedItemIds.Contains(storedItem.Id))
                {
                    cx.Entry(storedItem).State = EntityState.Deleted;
                }
            }
            passedItems.ForEach(x =>
            {
                // Position comes from IndexOf, so a list [A, B, C] gets DisplayOrder 0, 1, 2,
                // matching the order MonetaryUnitGet returns.
                x.DisplayOrder = passedItems.IndexOf(x);
                // Id 0 marks a new row to insert; any other Id overwrites the existing row with
                // that key.
                cx.Entry(x).State = x.Id == 0 ? EntityState.Added : EntityState.Modified;
            });
            // Deletes, inserts and updates go to the database in one SaveChanges call.
            cx.SaveChanges();
        }

        /// <inheritdoc/>
        public void MonetaryUnitRemove(int entityId)
        {
            using var db = GetDbNonProxyContext();
            // The row is loaded by key so the context tracks it before Remove marks it for
            // deletion.
            MonetaryUnit entity = db.DemandFind<MonetaryUnit>(entityId);
            db.MonetaryUnits.Remove(entity);
            db.SaveChanges();
        }
        #endregion

        #region Taxes

        /// <inheritdoc/>
        public IEnumerable<Tax> TaxGet()
        {
            using var cx = GetDbNonProxyContext();
            return cx.Taxes.AsNoTracking().OrderBy(x => x.UseOrder).ToList();
        }

        /// <inheritdoc/>
        public void TaxAdd(Tax entity)
        {
            ThrowIfEntityNull(entity);
            using var db = GetDbNonProxyContext();
            db.Taxes.Add(entity);
            db.SaveChanges();
        }

        /// <inheritdoc/>
        public void TaxUpdate(IEnumerable<Tax> entitySet)
        {
            ThrowIfEntitySetNull(entitySet);

            using var cx = GetDbContext();
            var storedItems = cx.Taxes.AsNoTracking().ToList();
            var passedItems = entitySet.ToList();
            var passedItemIds = passedItems.Select(x => x.Id);
            foreach (var storedItem in storedItems)
            {
                if (!passedItemIds.Contains(storedItem.Id))
                {
                    // Product-tax links that point at a tax being deleted are removed in the same
                    // SaveChanges, so no link is left referring to the removed tax.
                    var storedTaxProducts = cx.ProductsTaxes.Where(x => x.TaxId == storedItem.Id);
                    cx.ProductsTaxes.RemoveRange(storedTaxProducts);
                    cx.Entry(storedItem).State = EntityState.Deleted;
                }
            }


            passedItems.ForEach(x =>
            {
                // List position becomes UseOrder, the key TaxGet sorts by. For example, moving a
                // tax to the front of the list gives it UseOrder 0.
                x.UseOrder = passedItems.IndexOf(x);
                cx.Entry(x).State = x.Id == 0 ? EntityState.Added : EntityState.Modified;
            });

            cx.SaveChanges();
        }

        /// <inheritdoc/>
        public void TaxUpdate(Tax entity)
        {
            ThrowIfEntityNull(entity);
            using var db = GetDbContext();
            db.Entry(entity).State = EntityState.Modified;
            db.SaveChanges();
        }

        /// <inheritdoc/>
        public void TaxRemove(int entityId)
        {
            using var db = GetDbContext();

            Tax entity = db.DemandFind<Tax>(entityId);
            // The query is deferred. RemoveRange enumerates it, loading and tracking each link so
            // it can be deleted alongside the tax.
            var storedTaxProducts = db.ProductsTaxes.Where(x => x.TaxId == entity.Id);
            db.ProductsTaxes.RemoveRange(storedTaxProducts);
            db.Taxes.Remove(entity);
            db.SaveChanges();
        }

        #endregion

        #region PresetTimeSale

        /// <inheritdoc/>
        public IEnumerable<PresetTimeSale> PresetTimeSaleGet()
        {
            // Delegates to the filtered overload with Filter.Default, so both entry points share
            // one query path.
            return PresetTimeSaleGet(Filter.Default);
        }

        /// <inheritdoc/>
        public IEnumerable<PresetTimeSale> PresetTimeSaleGet(IEnumerable<Filter> filters)
        {
            using var db = GetDbNonProxyContext();
            // The same filters supply the Where predicate, the navigation includes and the result
            // shaping. The query must be materialized by ToResultSet before the using declaration
            // disposes the context on return.
            var filter = filters.GetExpression<PresetTimeSale>();

            return db.PresetTimeSale
                .OrderBy(x => x.DisplayOrder)
                .AsNoTracking()
                .Include(filters)
                .Where(filter)
                .ToResultSet(filters);
        }

        /// <inheritdoc/>
        public void PresetTimeSaleAdd(PresetTimeSale entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            using var db = GetDbNonProxyContext();

            // Setting the entry state marks only this root entity as Added. Unlike DbSet.Add, it
            // does not walk the graph, so related objects reachable from its navigations are not
            // inserted by this call.
            db.Entry(entity).State = EntityState.Added;
            db.SaveChanges();
        }

        /// <inheritdoc/>
        public void PresetTimeSaleUpdate(PresetTimeSale entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            using DefaultDbContext db = GetDbNonProxyContext();

            // Attaching with Modified writes every scalar column of the passed preset over the
            // stored row with the same key.
            db.Entry(entity).State = EntityState.Modified;
            db.SaveChanges();
        }

        /// <inheritdoc/>
        public void PresetTimeSaleRemove(int entityId)
        {
            using var db = GetDbNonProxyContext();
            // The preset is loaded by key and then marked Deleted on its tracked entry.
            var entity = db.DemandFind<PresetTimeSale>(entityId);
            db.Entry(entity).State = EntityState.Deleted;
            db.SaveChanges();
        }

        #endregion

        #region PresetTimeSaleMoney

        /// <inheritdoc/>
        public IEnumerable<PresetTimeSaleMoney> PresetTimeSaleMoneyGet()
        {
            // Delegates to the filtered overload with Filter.Default.
            return PresetTimeSaleMoneyGet(Filter.Default);
        }

        /// <inheritdoc/>
        public IEnumerable<PresetTimeSaleMoney> PresetTimeSaleMoneyGet(IEnumerable<Filter> filters)
        {
            using var db = GetDbNonProxyContext();
            var filter = filters.GetExpression<PresetTimeSaleMoney>();

            // Ordering comes before Include and Where here, while the PresetTimeSale query
            // untracks after ordering. The SQL that results is the same either way.
            return db.PresetTimeSaleMoney
                .AsNoTracking()
                .OrderBy(x => x.DisplayOrder)
                .Include(filters)
                .Where(filter)
                .ToResultSet(filters);
        }

        /// <inheritdoc/>
        public void PresetTimeSaleMoneyAdd(PresetTimeSaleMoney entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            using var db = GetDbNonProxyContext();

            // As with PresetTimeSaleAdd, only the root entity is marked Added; related navigation
            // objects are not inserted.
            db.Entry(entity).State = EntityState.Added;
            db.SaveChanges();
        }

        /// <inheritdoc/>
        public void PresetTimeSaleMoneyUpdate(PresetTimeSaleMoney entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            using var db = GetDbNonProxyContext();

            // All scalar columns of the passed object overwrite the stored row with its Id.
            db.Entry(entity).State = EntityState.Modified;
            db.SaveChanges();
        }

        /// <inheritdoc/>
        public void PresetTimeSaleMoneyRemove(int entityId)
        {
            using var db = GetDbNonProxyContext();
            // The preset is loaded by key so its tracked entry can be marked Deleted.
            var entity = db.DemandFind<PresetTimeSaleMoney>(entityId);
            db.Entry(entity).State = EntityState.Deleted;
            db.SaveChanges();
        }
        #endregion

        #region Products

        /// <inheritdoc/>
        public IEnumerable<ProductBase> ProductGet()
        {
            // Delegates to the filtered ProductGet overload with Filter.Default.
            return ProductGet(Filter.Default);
        }

        #endregion
    }
}
