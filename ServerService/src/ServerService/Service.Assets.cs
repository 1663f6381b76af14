/*
 * Stores and reads per-user attribute values, counts entities of any type through caller-supplied
 * filters, flags deletable entities as deleted, and manages asset types, their assets and asset
 * checkout and check-in records. Each public method opens its own non-proxy context and disposes
 * it before returning, while the private attribute and deletion helpers work inside a context
 * passed in by the caller and save it themselves. Updating an asset type reconciles its asset
 * collection against the rows already stored, inserting, updating and deleting assets in one
 * transaction. Checkout and check-in keep at most one active transaction row per asset by doing
 * the check and the write inside a serializable transaction.
 */
using SharedLib;
using Gizmo.Server.Exceptions;
using System;
using System.Reflection;
using System.Linq.Expressions;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Gizmo.DAL.Entities;
using Gizmo.DAL.Contexts;
using Gizmo.DAL;
using System.Collections;
using Microsoft.EntityFrameworkCore;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Text.Encodings.Web;
using Microsoft.Extensions.Logging;
using Gizmo.Server.Services.Repositories;
using System.Data;
using MessagePack;
using Microsoft.Extensions.FileProviders;
using ExpressionBuilder = System.Linq.Expressions.ExpressionBuilder;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository,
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
        Gizmo.Server.Services.IClientEventMessageProcessorService,
        IDatabaseLogService,
        IDatabaseTransactionsService
    {
        private void UserAttributeSetValue(int userId, int attributeId, string value, DefaultDbContext cx)
        {
            // Validation happens before any query, so a missing context or a blank value fails
            // without touching the database; a whitespace-only value such as "  " is rejected with
            // ArgumentNullException, the same as null.
            ThrowIfContextIsNull(cx);

            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentNullException(nameof(value));

            // Both lookups run before the upsert, so an unknown user or attribute is reached
            // before any row is written.
            var user = cx.DemandFind<User>(userId);
            var attribute = cx.DemandFind<Gizmo.DAL.Entities.Attribute>(attributeId);

            // SingleOrDefault throws InvalidOperationException if more than one row exists for the
            // same user and attribute pair, so the code relies on that pair being unique.
            var userAttribute = cx.UserAttribute.Where(x => x.UserId == userId && x.AttributeId == attributeId).SingleOrDefault();

            // Upsert: an existing row only has its value replaced, otherwise a new row is
            // inserted.
            if (userAttribute != null)
            {
                userAttribute.Value = value;
                cx.Entry(userAttribute).State = EntityState.Modified;
            }
            else
            {
                cx.UserAttribute.Add(new UserAttribute()
                {
                    UserId = userId,
                    AttributeId = attributeId,
                    Value = value
                });
            }

            cx.SaveChanges();
        }

        private T UserAttributeGetValue<T>(int userId, int attributeId, DefaultDbContext cx)
        {
            // Reads the raw string through the non-generic overload and converts it with the
            // TypeDescriptor converter for T. For T = int, a stored "42" becomes 42. A missing row
            // gives default(T), here 0. A non-numeric string such as "abc" still passes
            // CanConvertFrom, so ConvertFrom itself throws.
            var value = UserAttributeGetValue(userId, attributeId, cx);

            var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));

            if (value == null || !converter.CanConvertFrom(value.GetType())) return default(T);

            return (T)converter.ConvertFrom(value);
        }

        private string UserAttributeGetValue(int userId, int attributeId, DefaultDbContext cx)
        {
            // The lookups are done only for their effect on unknown ids; their results are
            // discarded.
            cx.DemandFind<User>(userId);
            cx.DemandFind<Gizmo.DAL.Entities.Attribute>(attributeId);

            var userAttribute = cx.UserAttribute
                .Where(x => x.AttributeId == attributeId && x.UserId == userId)
                .SingleOrDefault();

            // Null when the user has no value for this attribute.
            return userAttribute?.Value;
        }

        private bool UserAttributeRemove(int userId, int attributeId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            // Returns true only when a row existed and was deleted, false when there was nothing
            // to remove.
            cx.DemandFind<User>(userId);
            var attribute = cx.DemandFind<Gizmo.DAL.Entities.Attribute>(attributeId);

            var userAttribute = cx.UserAttribute.Where(x => x.UserId == userId && x.AttributeId == attributeId).SingleOrDefault();

            if (userAttribute != null)
            {
                cx.Entry(userAttribute).State = EntityState.Deleted;
                cx.SaveChanges();

                return true;
            }

            return false;
        }

        public int EntityCount(Type type, IEnumerable<Filter> filters)
        {
            // Finds the single public EntityCount overload that takes one parameter, which is the
            // generic filter version, and closes it over the runtime type. For example,
            // typeof(Asset) ends up calling EntityCount<Asset>(filters). Single throws if the
            // runtime type exposes a second public one-parameter EntityCount.
            return (int)GetType().GetMethods()
                .Where(method => (method.Name == "EntityCount") && (method.GetParameters().Count() == 1))
                .Single()
                .MakeGenericMethod(type)
                .Invoke(this, new object[] { filters });
        }


        public int EntityCount<T>() where T : EntityBase
        {
            return EntityCount<T>(Filter.Default);
        }

        public int EntityCount<T>(IEnumerable<Filter> filters) where T : EntityBase
        {
            // Compile turns the filter expression into a delegate, so the Where below binds to the
            // in-memory Enumerable.Where. The rows of the set are read and then filtered and
            // counted on the client rather than in SQL.
            var exp = ExpressionBuilder.GetExpression<T>(filters).Compile();

            using (var context = GetDbNonProxyContext())
            {
                return context.Set<T>().AsNoTracking().Where(exp).Count();
            }
        }

        public bool MarkDeleted(IDeletable entity)
        {
            using (var context = GetDbNonProxyContext())
            {
                // The entity is attached to this short-lived context, which is disposed after the
                // save.
                return MarkDeleted(entity, context);
            }
        }

        /// <summary>
        /// Marks as deleted and saves changes to database context
        /// </summary>
        /// <param name="entity">entity to mark deleted</param>
        /// <param name="cx">database context in which deletion is marked</param>
        /// <returns>true when entity is marked. False when already deleted</returns>
        private bool MarkDeleted(IDeletable entity, DefaultDbContext cx)
        {
            ThrowIfEntityNull(entity);
            ThrowIfContextIsNull(cx);


            // Attach starts the entity as Unchanged, so only properties flagged modified later are
            // written.
            cx.Attach((object)entity);

            var entry = cx.Entry(entity);

            // The stored IsDeleted is read from the database rather than trusted from the passed
            // entity. A row that no longer exists yields null values, and the indexing below then
            // throws.
            var vals = entry.GetDatabaseValues();
            bool isDeleted = (bool)vals["IsDeleted"];
            if (isDeleted == false)
            {
                entity.IsDeleted = true;
                // Flagging only IsDeleted limits the UPDATE to that column, leaving any other
                // edited properties on the entity unsaved.
                entry.Property(x => x.IsDeleted).IsModified = true;

                cx.SaveChanges();
                return true;
            }
            return false;
        }

        public IEnumerable<AssetType> AssetTypeGet(IEnumerable<Filter> filters)
        {
            var exp = ExpressionBuilder.GetExpression<AssetType>(filters).Compile();
            using (var context = GetDbNonProxyContext())
            {
                // Include loads each asset type together with its assets.
                var assetTypes = context.AssetTypes
                    .AsNoTracking()
                    .Include(x => x.Assets)
                    .Where(exp);

                return ExpressionBuilder.ToResultSet(assetTypes, filters);
            }
        }

        public void AssetTypeAdd(AssetType entity)
        {
            ThrowIfEntityNull(entity);

            using (var cx = GetDbNonProxyContext())
            {
                // Each child asset is explicitly put in the Added state before the type is added,
                // so the whole graph is inserted in one SaveChanges. A null Assets collection
                // throws here.
                foreach (var asset in entity.Assets)
                {
                    cx.Entry(asset).State = EntityState.Added;
                }

                cx.AssetTypes.Add(entity);
                cx.SaveChanges();
            }
        }

        public void AssetTypeUpdate(AssetType entity)
        {
            ThrowIfEntityNull(entity);
            using (var context = GetDbNonProxyContext())
            using (var transaction = context.Database.BeginTransaction())
            {
                // Loaded without tracking so these instances can be attached as Deleted later
                // without clashing with the incoming instances.
                var assetsFromDb = context.Assets.AsNoTracking().Where(x => x.AssetTypeId == entity.Id).ToList();

                var newAssets = entity.Assets;

                //keep smart cards to be able to restore them with different id's
                var smartCardsDict = entity.Assets.ToDictionary(e => e, v => v.SmartCardUID);

                foreach (var asset in newAssets)
                {
                    //we nullify SmartCardUIDs needed for EF (see model builder 
                    //configuration of Asset)
                    asset.SmartCardUID = null;
                }
                
                #region Unproxied Context version
                // Example: stored assets 1, 2, 3 and incoming assets 2, 3 and one with Id 0. The
                // new asset is inserted under this type, 2 and 3 are updated, and 1 is deleted.
                foreach (var asset in newAssets.Where(asset => asset.Id == 0))
                {
                    asset.AssetTypeId = entity.Id;
                    context.Entry(asset).State = EntityState.Added;
                }

                foreach (var asset in newAssets.Where(asset => asset.Id != 0))
                {
                    context.Entry(asset).State = EntityState.Modified;
                }

                // Only stored assets whose Id is absent from the incoming set are attached, so no
                // key is tracked twice alongside a Modified instance.
                foreach (var asset in assetsFromDb.Where(asset => !newAssets.Any(newAsset => newAsset.Id == asset.Id)))
                {
                    context.Entry(asset).State = EntityState.Deleted;
                }
                #endregion

                context.Entry(entity).State = EntityState.Modified;
                // The first save writes the assets with SmartCardUID cleared. The second save
                // writes the original UIDs back. Both run inside the same transaction, so either
                // both commit or neither does.
                context.SaveChanges();

                foreach (var asset in newAssets)
                {
                    asset.SmartCardUID = smartCardsDict[asset];
                }

                context.SaveChanges();
                transaction.Commit();
            }
        }

        public void AssetTypeUpdate(IEnumerable<AssetType> entitySet)
        {
            ThrowIfEntitySetNull(entitySet);

            using (var context = GetDbNonProxyContext())
            using (var transaction = context.Database.BeginTransaction())
            {
                // Collects the incoming assets of every type in the set; despite the name, these
                // are the caller's instances, not database rows.
                var assetsFromDb = entitySet.SelectMany(assetType => assetType.Assets).ToList();

                //keep smart cards to be able to restore them with different id's
                var smartCardsDict = assetsFromDb.ToDictionary(e => e, v => v.SmartCardUID);

                foreach (var entity in entitySet)
                {
                    // Runs once per asset type, comparing that type's stored assets with its
                    // incoming ones exactly as the single-entity overload does.
                    var oldAssetsFromDb = context.Assets.AsNoTracking().Where(x => x.AssetTypeId == entity.Id).ToList();

                    var NEW_ASSETS = entity.Assets;

                    foreach (var asset in assetsFromDb)
                    {
                        //we nullify SmartCardUIDs needed for EF (see model builder 
                        //configuration of Asset)
                        asset.SmartCardUID = null;
                    }

                    foreach (var asset in NEW_ASSETS.Where(asset => asset.Id == 0))
                    {
                        asset.AssetTypeId = entity.Id;
                        context.Entry(asset).State = EntityState.Added;
                    }
                    
                    foreach (var asset in NEW_ASSETS.Where(asset => asset.Id != 0))
                    {
                        context.Entry(asset).State = EntityState.Modified;
                    }

                    foreach (var asset in oldAssetsFromDb.Where(asset => !NEW_ASSETS.Any(newAsset => newAsset.Id == asset.Id)))
                    {
                        context.Entry(asset).State = EntityState.Deleted;
                    }

                    context.Entry(entity).State = EntityState.Modified;
                    // Each type is saved inside the loop, so later types are processed after
                    // earlier types' changes have been written within the open transaction.
                    context.SaveChanges();
                }

                // The UIDs are restored for all types at once, after every type's first save, then
                // written in one final save before commit.
                foreach (var asset in assetsFromDb)
                {
                    asset.SmartCardUID = smartCardsDict[asset];
                }

                context.SaveChanges();
                transaction.Commit();
            }
        }

        public void AssetTypeRemove(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                // Hard delete of the row, unlike MarkDeleted, which only sets a flag.
                var entity = context.DemandFind<AssetType>(entityId);
                context.Entry(entity).State = EntityState.Deleted;
                context.SaveChanges();
            }
        }

        public IEnumerable<Asset> AssetGet(IEnumerable<Filter> filters)
        {
            var exp = ExpressionBuilder.GetExpression<Asset>(filters).Compile();

            using (var context = GetDbNonProxyContext())
            {
                var assets = context.Assets.AsNoTracking().Where(exp);
                return ExpressionBuilder.ToResultSet(assets, filters);
            }
        }

        public void AssetAdd(Asset entity)
        {
            ThrowIfEntityNull(entity);

            using (var context = GetDbNonProxyContext())
            {
                context.Assets.Add(entity);
                context.SaveChanges();
            }
        }

        public void AssetUpdate(Asset entity)
        {
            ThrowIfEntityNull(entity);

            using (var context = GetDbNonProxyContext())
            {
                // Setting the state to Modified marks every property for update, so the passed
                // entity must carry complete values.
                context.Entry(entity).State = EntityState.Modified;
                context.SaveChanges();
            }
        }

        public void AssetRemove(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                var entity = context.DemandFind<Asset>(entityId);
                context.Entry(entity).State = EntityState.Deleted;
                context.SaveChanges();
            }
        }

        public void AssetCheckOut(int assetId, int userId)
        {
            // The context and transaction are created inside the delegate, so each run of it
            // through RetryBeforeThrow starts from a fresh context.
            DefaultDbContext.RetryBeforeThrow(() =>
            {
                using (var context = GetDbNonProxyContext())
                {
                    var asset = context.DemandFind<Asset>(assetId);
                    var assetType = context.DemandFind<AssetType>(asset.AssetTypeId);

                    if (asset == null)
                    {
                        throw new EntityNotFoundException(assetId, typeof(Asset));
                    }

                    // A disabled asset is refused with the Malfunctioning code before any
                    // transaction is opened.
                    if (!asset.IsEnabled)
                    {
                        throw new AssetException(AssetExceptionErrorCode.Malfunctioning);
                    }

                    var user = context.DemandFind<UserMember>(userId);

                    // Serializable isolation keeps the "any active transaction" check and the
                    // insert from interleaving with a concurrent checkout of the same asset,
                    // preserving at most one active row per asset.
                    using (var transaction = context.Database.BeginTransaction(IsolationLevel.Serializable))
                    {
                        if (context.AssetTransactions.Any(x => (x.AssetId == assetId) && (x.IsActive)))
                        {
                            throw new AssetException(AssetExceptionErrorCode.Occupied);
                        }

                        // The asset type name is copied into the record along with its id, so the
                        // record keeps the name that was current at checkout.
                        context.AssetTransactions.Add(new AssetTransaction
                        {
                            IsActive = true,
                            AssetTypeId = asset.AssetTypeId,
                            AssetTypeName = assetType.Name,
                            AssetId = assetId,
                            UserId = userId
                        });

                        context.SaveChanges();

                        transaction.Commit();
                    }
                }
            },
            MOBILE_PHONE_LENGTH, 100, 1000);
        }

        public void AssetCheckIn(int assetId)
        {
            DefaultDbContext.RetryBeforeThrow(() =>
            {
                using (var context = GetDbNonProxyContext())
                {
                    // Done before the transaction opens, as in checkout.
                    var asset = context.DemandFind<Asset>(assetId);

                    using (var transaction = context.Database.BeginTransaction(IsolationLevel.Serializable))
                    {
                        // SingleOrDefault expects at most one active row per asset, which checkout
                        // maintains; having none means the asset is not checked out, reported as
                        // Vacant.
                        var assetTransaction = context.AssetTransactions.Where(x => (x.AssetId == assetId) && (x.IsActive)).SingleOrDefault();

                        if (assetTransaction == null)
                        {
                            throw new AssetException(AssetExceptionErrorCode.Vacant);
                        }

                        assetTransaction.IsActive = false;
                        assetTransaction.CheckedInById = Extenstions.GetCurrentOperatorId();
                        assetTransaction.CheckInTime = InternalDate.Now;

                        // The row is already tracked from the query, so setting its properties
                        // would be detected anyway; flagging these three explicitly records
                        // exactly which columns the check-in changes.
                        context.Entry(assetTransaction).Property(x => x.CheckedInById).IsModified = true;
                        context.Entry(assetTransaction).Property(x => x.CheckInTime).IsModified = true;
                        context.Entry(assetTransaction).Property(x => x.IsActive).IsModified = true;

                        context.SaveChanges();

                        transaction.Commit();
                    }
                }
            },
            MOBILE_PHONE_LENGTH, 100, 1000);
        }
    }
}
