/*
 * Reads, caches and writes product records through short-lived database contexts opened per call.
 * The two ProductGet overloads run the same eager includes and then explicitly load the extra
 * graph that only bundles and time products carry. Image bytes are read on demand, while their
 * SHA1 hashes are kept in _productImageHashCache keyed by image id. New time products get the next
 * UseOrder before insert, and basic updates attach a caller-built entity as modified.
 */
using System.ComponentModel.Composition;
using Gizmo.DAL.Entities;
using System.Collections;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using System.Security.Authentication;
using System.Net.NetworkInformation;
using System.Linq;
using System.Security.Cryptography;
using Gizmo.Server;
using Gizmo.Server.Services.Repositories;
using Gizmo.Server.Services;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;

namespace ServerService;

public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
{
    public IEnumerable<ProductBase> ProductGet(IEnumerable<Filter> filter)
    {
        // Compiling turns the filter into a delegate, so the Where below runs in memory over the
        // loaded products rather than being translated to SQL.
        var lambda = filter.GetExpression<ProductBase>().Compile();
        using var dbContext = GetDbNonProxyContext();
        // Change detection is switched off because this path only reads, which spares scans of
        // every tracked entity during the many loads that follow.
        dbContext.ChangeTracker.AutoDetectChangesEnabled = false;
        var products = dbContext.Products.Include(p => p.Taxes).ThenInclude(tax => tax.Tax).Include(p => p.Period).Include(p => p.Period.Days).Include(p => p.Period.Days).ThenInclude(day => day.Times).Include(p => p.UserGroupPrices).Include(p => p.DisallowedUserGroups).Where(lambda).ToResultSet(filter);
        // Each of these explicit loads must run before the method returns, because the context is
        // disposed at the end of the method and returned entities carry only what was loaded by
        // then.
        foreach (var bundle in products.OfType<ProductBundle>())
        {
            dbContext.Entry(bundle).Collection(bundle => bundle.BundledProducts).Load();
            foreach (var product in bundle.BundledProducts)
                dbContext.Entry(product).Collection(pr => pr.UserPrices).Load();
        }
        foreach (var timeProduct in products.OfType<ProductTime>())
        {
            dbContext.Entry(timeProduct).Collection(p => p.DisallowedHostsGroup).Load();
            dbContext.Entry(timeProduct).Reference(p => p.UsePeriod).Load();
            // UsePeriod is optional; when it is null there are no days or times to load.
            if (timeProduct.UsePeriod != null)
            {
                dbContext.Entry(timeProduct.UsePeriod).Collection(p => p.Days).Load();
                foreach (var d in timeProduct.UsePeriod.Days)
                    dbContext.Entry(d).Collection(d => d.Times).Load();
            }
        }

        return products;
    }

    public ProductBase ProductGet(int productId)
    {
        using var dbContext = GetDbNonProxyContext();
        dbContext.ChangeTracker.AutoDetectChangesEnabled = false;
        // Unlike the filtered overload, this single-product query also includes Images and
        // HiddenHostGroups; SingleOrDefault throws if more than one row matches the id.
        var product = dbContext.Products.Where(product => product.Id == productId).Include(p => p.Taxes).ThenInclude(tax => tax.Tax).Include(p => p.Period).Include(p => p.Period.Days).Include(p => p.Period.Days).ThenInclude(day => day.Times).Include(p => p.UserGroupPrices).Include(p => p.DisallowedUserGroups).Include(p => p.Images).Include(p => p.HiddenHostGroups).SingleOrDefault();
        if (product == null)
            return null;
        if (product is ProductBundle bundle)
        {
            dbContext.Entry(bundle).Collection(bundle => bundle.BundledProducts).Load();
            foreach (var bundledProduct in bundle.BundledProducts)
                dbContext.Entry(bundledProduct).Collection(pr => pr.UserPrices).Load();
        }
        if (product is ProductTime timeProduct)
        {
            dbContext.Entry(timeProduct).Collection(p => p.DisallowedHostsGroup).Load();
            dbContext.Entry(timeProduct).Reference(p => p.UsePeriod).Load();
            if (timeProduct.UsePeriod != null)
            {
                dbContext.Entry(timeProduct.UsePeriod).Collection(p => p.Days).Load();
                foreach (var d in timeProduct.UsePeriod.Days)
                    dbContext.Entry(d).Collection(d => d.Times).Load();
            }
        }
        return product;
    }

    public IEnumerable<ProductBase> ProductGetBasic(IEnumerable<Filter> filter)
    {
        var lambda = filter.GetExpression<ProductBase>().Compile();
        using var dbContext = GetDbNonProxyContext();
        // AsNoTracking returns detached entities with no related data loaded, which keeps the
        // listing light.
        return dbContext.Products.AsNoTracking().Where(lambda).ToList();
    }

    public IEnumerable<ProductBase> ProductGetBasic()
    {
        // Applies Filter.Default to the overload above.
        return ProductGetBasic(Filter.Default);
    }

    public byte[] ProductImageArrayGet(int entityId)
    {
        using var dbContext = GetDbNonProxyContext();
        // Returns null when no image row has this id.
        return dbContext.ProductImages.Where(image => image.Id == entityId).Select(image => image.Image).FirstOrDefault();
    }

    public byte[] ProductImageHashGet(int entityId)
    {
        // A missing image also caches null, so repeated lookups for that id skip the database
        // while the entry stays in the cache.
        return _productImageHashCache.GetOrCreate(entityId, (entry) =>
        {
            using var dbContext = GetDbNonProxyContext();
            var imageArray = dbContext.ProductImages.Where(image => image.Id == entityId).Select(image => image.Image).FirstOrDefault();
            if (imageArray != null)
            {
                using var sha1 = SHA1.Create();
                var hash = sha1.ComputeHash(imageArray);
                entry.SetValue(hash);
                return hash;
            }
            entry.SetValue(null);
            return null;
        });
    }

    public void ProductAdd(ProductBase entity)
    {
        ThrowIfEntityNull(entity);

        using var dbContext = GetDbNonProxyContext();
        if (entity is ProductTime time)
            time.UseOrder = (dbContext.ProductTimes.Max(x => (int?)x.UseOrder) ?? 0) + 1;
        dbContext.Products.Add(entity);
        dbContext.SaveChanges();
    }
    public void ProductUpdateBasic(ProductBase entity)
    {
        ThrowIfEntityNull(entity);

        using var dbContext = GetDbNonProxyContext();
        // Setting the state attaches only this entity and marks all its scalar properties for
        // update; related entities it references are not marked.
        dbContext.Entry(entity).State = EntityState.Modified;
        dbContext.SaveChanges();
    }
}
