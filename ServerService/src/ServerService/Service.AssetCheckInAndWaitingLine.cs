/*
 * Handles asset check-in and checkout queries, host group waiting lines, user group waiting-line
 * priorities and a bundled load of application entities, all as part of the Service class. Each
 * method opens its own context through GetDbNonProxyContext and disposes it before returning, so
 * no entity tracking is shared between calls. The read methods turn their queries into lists
 * before the context closes. The write methods either save inside an explicit transaction or batch
 * their change-tracking work and save once.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using SharedLib;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;

namespace ServerService
{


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
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Its only use in this part is as the first number passed, with 100 and 1000, to
        /// RetryBeforeThrow in AssetCheckInByUser.
        /// </summary>
        private const int MOBILE_PHONE_LENGTH = 10;

        /// <summary>
        /// Checks in every asset the user still holds by closing each active transaction, stamping
        /// it with the current operator and the check-in time.
        /// </summary>
        public void AssetCheckInByUser(int userId)
        {
            DefaultDbContext.RetryBeforeThrow(() =>
            {
                using (var dbContext = GetDbNonProxyContext())
                {
                    // The user lookup runs before the transaction is opened, so it is not covered
                    // by the serializable isolation.
                    var dbUser = dbContext.DemandFind<UserMember>(userId);
                    // Under serializable isolation, the set of active transactions read below
                    // stays fixed against other writers until commit, so two concurrent check-ins
                    // cannot both claim the same rows.
                    using (var dbTransaction = dbContext.Database.BeginTransaction(IsolationLevel.Serializable))
                    {

                        // The rows are turned into a list before any are changed. If the user
                        // holds nothing, the loop is skipped and an empty transaction is
                        // committed.
                        var dbAssetTransactions = dbContext.AssetTransactions.Where(x => x.UserId == userId && x.IsActive).ToList();
                        foreach (var dbAssetTransaction in dbAssetTransactions)
                        {
                            dbAssetTransaction.IsActive = false;
                            dbAssetTransaction.CheckedInById = Gizmo.DAL.Extenstions.GetCurrentOperatorId();
                            dbAssetTransaction.CheckInTime = InternalDate.Now;
                            // Setting the modified properties due to a bug in EF : If the same Item is used twice the set properties are not saved.
                            dbContext.Entry(dbAssetTransaction).Property(x => x.CheckedInById).IsModified = true;
                            dbContext.Entry(dbAssetTransaction).Property(x => x.CheckInTime).IsModified = true;
                            dbContext.Entry(dbAssetTransaction).Property(x => x.IsActive).IsModified = true;
                            // Each save goes through the open transaction, so none of the updates
                            // become durable until the commit below.
                            dbContext.SaveChanges();
                        }
                        dbTransaction.Commit();
                    }
                }
            }, MOBILE_PHONE_LENGTH, 100, 1000);
        }

        /// <summary>
        /// This is an inner join, so assets without an active transaction are left out. An asset
        /// with two active transactions would give two rows.
        /// </summary>
        public IEnumerable<AssetCheckoutInfo> AssetCheckoutInfoGet()
        {

            using (var dbContext = GetDbNonProxyContext())
            {
                var usersQuery = dbContext.Assets.Join(dbContext.AssetTransactions, asset => asset.Id, assetTransaction => assetTransaction.AssetId,
                                        (asset, assetTransaction) => new { asset, assetTransaction }).Where(joined => joined.assetTransaction.IsActive).Select(joined => new AssetCheckoutInfo
                                        {
                                            AssetTypeId = joined.asset.AssetTypeId,
                                            AssetId = joined.asset.Id,
                                            Number = joined.asset.Number,
                                            Tag = joined.asset.Tag,
                                            IsEnabled = joined.asset.IsEnabled,
                                            UsedById = joined.assetTransaction.UserId,
                                            CheckOutOperatorId = joined.assetTransaction.CreatedById,
                                            CheckOutTime = joined.assetTransaction.CreatedTime
                                        });
                List<AssetCheckoutInfo> list = usersQuery.ToList();
                return list;
            }
        }



        /// <summary>
        /// When assetTypeId is null, every asset is returned. Otherwise only assets of that type
        /// are returned, for example only type 2 when 2 is passed.
        /// </summary>
        public IEnumerable<AssetTransactionInfoExtended> AssetInfoGet(int? assetTypeId)
        {
            using (var dbContext = GetDbNonProxyContext())
            {
                var assetsQuery = dbContext.Assets.AsQueryable();
                if (assetTypeId.HasValue)
                    assetsQuery = assetsQuery.Where(asset => asset.AssetTypeId == assetTypeId.Value);

                var assetInfoQuery = assetsQuery
                  .Select(asset => new AssetTransactionInfoExtended()
                  {
                      Tag = asset.Tag,
                      Number = asset.Number,
                      AssetId = asset.Id,
                      AssetTypeId = asset.AssetTypeId,
                      IsEnabled = asset.IsEnabled,
                      UsedById = dbContext.AssetTransactions.Where(x => x.AssetId == asset.Id && x.IsActive).Select(x => x.UserId).FirstOrDefault(),
                  });
                return assetInfoQuery.ToList();

            }
        }


        public IEnumerable<AssetTransaction> AssetTransactionGet(IEnumerable<Filter> filters)
        {
            // Compiling turns the filter into a delegate, so the Where below binds to the
            // in-memory overload and filters rows after they are loaded, not in SQL.
            var scFilters = filters.GetExpression<AssetTransaction>().Compile();
            using (var dbContext = GetDbNonProxyContext())
            {
                var items = dbContext.AssetTransactions
                    .AsNoTracking()
                    .Include(filters)
                    .Where(scFilters)
                    .ToResultSet(filters);
                return items;
            }
        }


        public IEnumerable<HostGroupWaitingLine> WaitingLineGet(IEnumerable<Filter> filter)
        {
            var scFilter = filter.GetExpression<HostGroupWaitingLine>().Compile();
            using (var dbContext = GetDbNonProxyContext())
            {
                var waitingLines = dbContext.Set<HostGroupWaitingLine>()
                .AsNoTracking()
                .Where(scFilter)
                .OrderByDescending(x => x.CreatedTime)
                .ToResultSet(filter, dbContext.Set<HostGroupWaitingLine>().Count());
                return waitingLines;
            }
        }

        /// <summary>
        /// Inserts or updates host group waiting lines
        /// </summary>
        /// <param name="lines">the waiting line entities</param>
        public IEnumerable<HostGroupWaitingLine> WaitingLineAddOrUpdate(IEnumerable<HostGroupWaitingLine> lines)
        {
            if (lines == null)
                throw new ArgumentNullException("lines");

            using (var dbContext = GetDbNonProxyContext())
            {
                // Automatic detection is switched off so the Entry calls in the loop do not each
                // scan the tracker. One explicit DetectChanges before saving replaces them.
                dbContext.ChangeTracker.AutoDetectChangesEnabled = false;
                var hgwFullSet = dbContext.Set<HostGroupWaitingLine>();
                foreach (var WAITING_LINE in lines)
                {
                    // Each line costs one existence query. A matching Id marks every property as
                    // modified, and no match inserts the line. Two lines with the same Id would
                    // track two instances of one key, which EF Core rejects.
                    dbContext.Entry(WAITING_LINE).State = hgwFullSet.Any(ENTITY => ENTITY.Id == WAITING_LINE.Id) ? EntityState.Modified : EntityState.Added;
                }
                dbContext.ChangeTracker.DetectChanges();
                dbContext.SaveChanges();
            }
            // The same objects that were passed in are returned, after the save has run on them.
            return lines;
        }

        /// <summary>
        /// Maps user group id to waiting-line priority. For example, {3: 1, 5: 2} sets group 3 to 1
        /// and group 5 to 2 without reading either group first.
        /// </summary>
        public void WaitingLinePrioritiesSet(Dictionary<int, int> priorities)
        {
            if (priorities == null)
                throw new ArgumentNullException("priorities");

            using (var dbContext = GetDbNonProxyContext())
            {
                dbContext.ChangeTracker.AutoDetectChangesEnabled = false;
                var userGroupSet = dbContext.UserGroups;
                foreach (var group in priorities)
                {
                    // This is a stub holding only the key and the new value. Marking just
                    // WaitingLinePriority as modified limits the UPDATE to that one column, so the
                    // stub's other empty properties are never written.
                    var modified = new UserGroup { Id = group.Key, WaitingLinePriority = group.Value };
                    userGroupSet.Attach(modified);
                    dbContext.Entry(modified).State = EntityState.Unchanged;
                    dbContext.Entry(modified).Property(ENTITY => ENTITY.WaitingLinePriority).IsModified = true;
                }
                dbContext.ChangeTracker.DetectChanges();
                // A key with no matching group updates zero rows, which EF Core reports as a
                // concurrency failure when saving.
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Gets a custom tailor made wrapper for the application 
        /// entities to be used by the host app.
        /// </summary>
        public AppEntityContainer AppEntityContainerGet()
        {
            // All four lists are loaded without tracking and materialised before the context is
            // disposed. Each executable comes with its deployments, personal files and max-user
            // entries already loaded.
            using (var dbContext = GetDbNonProxyContext())
            {
                return new AppEntityContainer()
                {
                    Enterprises = dbContext.Enterprises.AsNoTracking().ToList(),
                    Categories = dbContext.Categories.AsNoTracking().ToList(),
                    Executables = dbContext.AppExes.AsNoTracking()
                        .Include(exe => exe.Deployments)
                        .Include(exe => exe.PersonalFiles)
                        .Include(exe => exe.MaxUsers).ToList(),
                    Apps = dbContext.Applications.AsNoTracking().ToList()
                };
            }
        }

    }
}
