/*
 * Serves read-only HTTP endpoints that turn product entities from the database into API models.
 * Each action opens its own non-proxy database context with a using declaration, so all reading
 * and mapping must finish before the method returns and the context is disposed. The general list
 * and single-product actions send their query through ProductGetInternal, which runs it and
 * explicitly loads bundle contents. They then map each entity by its runtime type: bundle, time or
 * plain base product. The time-product actions query time products directly and map them with
 * object initializers, and a last action returns the host group ids marked as disallowed for one
 * time product.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;

using A = Gizmo.DAL.Entities;
using ProductBase = ServerService.Web.Api.Controllers.Models.ProductBase;
using ProductTime = ServerService.Web.Api.Controllers.Models.ProductTime;
using ProductBundle = ServerService.Web.Api.Controllers.Models.ProductBundle;
using Gizmo.Server.Web;
using C = Gizmo.Server.Web.Api.Controllers;
using Gizmo.DAL.Entities;
using Gizmo.DAL.Contexts;

namespace ServerService.Web.Api.Controllers
{
    [ApiVersion("1.0")]
    public class ProductsController: C.SecuredControllerWithServiceBase
    {
        /// <summary>
        /// Hands the injected service to the base controller; every action below gets its database
        /// context through Service.GetDbNonProxyContext.
        /// </summary>
        public ProductsController(Service service) : base(service)
        {
        }
        
        /// <summary>
        /// Handles GET on the controller route and returns every product row, with no filter, so
        /// rows with IsDeleted set are included too.
        /// </summary>
        [HttpGet]
        public IEnumerable<ProductBase> ProdcutGet()
        {
            // The context is disposed when the method returns, which is why the result is built
            // into a concrete List here instead of being returned as a lazy sequence that would
            // read entities later.
            using var cx = Service.GetDbNonProxyContext();

            var baseQuery = cx.Products.AsQueryable();

            // Gets a materialized list in which bundles already have their bundled products and
            // those products' user prices loaded.
            var productList = ProductGetInternal(baseQuery, cx);

            List<ProductBase> output = new List<ProductBase>();

            foreach (var product in productList)
            {

                // The bundle test comes before the time test, and anything that is neither becomes
                // a plain ProductBase, so fields specific to any other entity subtype are not
                // carried over. For example, a time entity produces a ProductTime with Minutes and
                // the expiry settings filled in.
                ProductBase outputProduct = null;
                //* A.ProductBase -> Models.ProductBase
                if (product is A.ProductBundle)
                {
                    outputProduct = new ProductBundle();

                    // These as casts cannot give null because the is test above has just passed;
                    // the same holds in the time branch.
                    var castedProduct = product as A.ProductBundle;
                    var outputProductCasted = outputProduct as ProductBundle;

                    // For bundles only BundleStockOptions is copied on top of the common fields
                    // set below.
                    outputProductCasted.BundleStockOptions = castedProduct.BundleStockOptions;
                }
                else if (product is A.ProductTime)
                {
                    outputProduct = new ProductTime();

                    var castedProduct = product as A.ProductTime;
                    var outputProductCasted = outputProduct as ProductTime;

                    outputProductCasted.Minutes = castedProduct.Minutes;
                    outputProductCasted.WeekDayMaxMinutes = castedProduct.WeekDayMaxMinutes;
                    outputProductCasted.WeekEndMaxMinutes = castedProduct.WeekEndMaxMinutes;
                    outputProductCasted.AppGroupId = castedProduct.AppGroupId;
                    outputProductCasted.ExpiresAfter = castedProduct.ExpiresAfter;
                    outputProductCasted.ExpirationOptions = castedProduct.ExpirationOptions;
                    outputProductCasted.ExpireFromOptions = castedProduct.ExpireFromOptions;
                    outputProductCasted.UsageOptions = castedProduct.UsageOptions;
                    outputProductCasted.UseOrder = castedProduct.UseOrder;
                    outputProductCasted.ExpireAfterType = castedProduct.ExpireAfterType;
                    outputProductCasted.ExpireAtDayTimeMinute = castedProduct.ExpireAtDayTimeMinute;
                }
                else
                {
                    outputProduct = new ProductBase();
                }

                // Every branch above has assigned outputProduct, so the fields shared by all
                // product types are copied here once for all three kinds.
                outputProduct.Id = product.Id;

                outputProduct.Name = product.Name;
                outputProduct.Description = product.Description;
                outputProduct.Price = product.Price;
                outputProduct.Cost = product.Cost;
                outputProduct.OrderOptions = product.OrderOptions;
                outputProduct.PurchaseOptions = product.PurchaseOptions;
                outputProduct.Points = product.Points;
                outputProduct.PointsPrice = product.PointsPrice;
                outputProduct.Barcode = product.Barcode;
                outputProduct.StockOptions = product.StockOptions;
                outputProduct.StockAlert = product.StockAlert;
                outputProduct.StockProductId = product.StockProductId;
                outputProduct.StockProductAmount = product.StockProductAmount;
                outputProduct.IsDeleted = product.IsDeleted;
                outputProduct.ProductGroupId = product.ProductGroupId;
                outputProduct.DisplayOrder = product.DisplayOrder;
                outputProduct.Guid = product.Guid;

                // Audit fields recording who created and last modified the product, and when.
                outputProduct.CreatedById = product.CreatedById;
                outputProduct.CreatedTime = product.CreatedTime;
                outputProduct.ModifiedById = product.ModifiedById;
                outputProduct.ModifiedTime = product.ModifiedTime;

                output.Add(outputProduct);
            }

            return output;
        }

        /// <summary>
        /// The int route constraint means a non-numeric segment such as "time" never reaches this
        /// action, so it does not collide with the time routes below.
        /// </summary>
        [HttpGet("{productId:int}")]
        public ProductBase ProdcutGetById([FromRoute]int productId)
        {
            using var cx = Service.GetDbNonProxyContext();

            // Narrows the query to the requested id before ProductGetInternal runs it, so only
            // matching rows are read and only a matching bundle gets its contents loaded.
            var baseQuery = cx.Products.Where(product => product.Id == productId ).AsQueryable();

            // Takes the first materialized match, or null when no row has this id.
            var foundProduct = ProductGetInternal(baseQuery, cx).FirstOrDefault();

            if (foundProduct == null)
            {
                // An unknown id produces a null result rather than an exception.
                return null;
            }

            //* A.ProductBase -> Models.ProductBase
            ProductBase output = null;

            // Repeats the type-based mapping of ProdcutGet; a change to one mapping must be made
            // to the other, or the two endpoints will return different shapes for the same
            // product.
            if (foundProduct is A.ProductBundle)
            {
                output = new ProductBundle();

                var castedProduct = foundProduct as A.ProductBundle;
                var outputProductCasted = output as ProductBundle;

                outputProductCasted.BundleStockOptions = castedProduct.BundleStockOptions;
            }
            else if (foundProduct is A.ProductTime)
            {
                output = new ProductTime();

                var castedProduct = foundProduct as A.ProductTime;
                var outputProductCasted = output as ProductTime;

                outputProductCasted.Minutes = castedProduct.Minutes;
                outputProductCasted.WeekDayMaxMinutes = castedProduct.WeekDayMaxMinutes;
                outputProductCasted.WeekEndMaxMinutes = castedProduct.WeekEndMaxMinutes;
                outputProductCasted.AppGroupId = castedProduct.AppGroupId;
                outputProductCasted.ExpiresAfter = castedProduct.ExpiresAfter;
                outputProductCasted.ExpirationOptions = castedProduct.ExpirationOptions;
                outputProductCasted.ExpireFromOptions = castedProduct.ExpireFromOptions;
                outputProductCasted.UsageOptions = castedProduct.UsageOptions;
                outputProductCasted.UseOrder = castedProduct.UseOrder;
                outputProductCasted.ExpireAfterType = castedProduct.ExpireAfterType;
                outputProductCasted.ExpireAtDayTimeMinute = castedProduct.ExpireAtDayTimeMinute;
            }
            else
            {
                output = new ProductBase();
            }

            output.Id = foundProduct.Id;

            output.Name = foundProduct.Name;
            output.Description = foundProduct.Description;
            output.Price = foundProduct.Price;
            output.Cost = foundProduct.Cost;
            output.OrderOptions = foundProduct.OrderOptions;
            output.PurchaseOptions = foundProduct.PurchaseOptions;
            output.Points = foundProduct.Points;
            output.PointsPrice = foundProduct.PointsPrice;
            output.Barcode = foundProduct.Barcode;
            output.StockOptions = foundProduct.StockOptions;
            output.StockAlert = foundProduct.StockAlert;
            output.StockProductId = foundProduct.StockProductId;
            output.StockProductAmount = foundProduct.StockProductAmount;
            output.IsDeleted = foundProduct.IsDeleted;
            output.ProductGroupId = foundProduct.ProductGroupId;
            output.DisplayOrder = foundProduct.DisplayOrder;
            output.Guid = foundProduct.Guid;

            output.CreatedById = foundProduct.CreatedById;
            output.CreatedTime = foundProduct.CreatedTime;
            output.ModifiedById = foundProduct.ModifiedById;
            output.ModifiedTime = foundProduct.ModifiedTime;

            return output;
        }

        /// <summary>
        /// Lists time products only, read straight from the ProductTimes set without
        /// ProductGetInternal, so no related collections are loaded.
        /// </summary>
        [HttpGet("time")]
        public IEnumerable<ProductTime> ProdcutTimeGet()
        {
            using var cx = Service.GetDbNonProxyContext();

            var baseQuery = cx.ProductTimes.AsQueryable();

            // The query runs here, and the projection below is done in memory on the loaded
            // entities.
            var timeProdsInDb = baseQuery.ToList();

            // The trailing ToList completes the mapping while the context is still open, so the
            // caller gets a finished list.
            var timeProds = timeProdsInDb.Select(a => new ProductTime()
            {
                Id = a.Id,
                Minutes = a.Minutes,
                WeekDayMaxMinutes = a.WeekDayMaxMinutes,
                WeekEndMaxMinutes = a.WeekEndMaxMinutes,
                AppGroupId = a.AppGroupId,
                ExpiresAfter = a.ExpiresAfter,
                ExpirationOptions = a.ExpirationOptions,
                ExpireFromOptions = a.ExpireFromOptions,
                UsageOptions = a.UsageOptions,
                UseOrder = a.UseOrder,
                ExpireAfterType = a.ExpireAfterType,
                ExpireAtDayTimeMinute = a.ExpireAtDayTimeMinute,

                Name = a.Name,
                Description = a.Description,
                Price = a.Price,
                Cost = a.Cost,
                OrderOptions = a.OrderOptions,
                PurchaseOptions = a.PurchaseOptions,
                Points = a.Points,
                PointsPrice = a.PointsPrice,
                Barcode = a.Barcode,
                StockOptions = a.StockOptions,
                StockAlert = a.StockAlert,
                StockProductId = a.StockProductId,
                StockProductAmount = a.StockProductAmount,
                IsDeleted= a.IsDeleted,
                ProductGroupId = a.ProductGroupId,
                DisplayOrder = a.DisplayOrder,
                Guid = a.Guid,

                CreatedById = a.CreatedById,
                CreatedTime = a.CreatedTime,
                ModifiedById = a.ModifiedById,
                ModifiedTime = a.ModifiedTime
            }).ToList();
            
            return timeProds;
        }

        /// <summary>
        /// Fetches one time product by id asynchronously and maps it the same way as ProdcutTimeGet
        /// maps each item.
        /// </summary>
        [HttpGet("time/{timeProductId:int}")]
        public async Task<ProductTime> ProdcutTimeGetById([FromRoute]int timeProductId)
        {
            using var cx = Service.GetDbNonProxyContext();

            var timeProdInDb = await cx.DemandFindEntityAsync<A.ProductTime>(timeProductId);

            // When the lookup yields null, the action returns null instead of a model.
            if (timeProdInDb == null)
            {
                return null;
            }

            // Property-for-property copy of the entity into the API model; keep it in step with
            // the projection in ProdcutTimeGet.
            var timeProd = new ProductTime()
                    {
                        Id = timeProdInDb.Id,
                        Minutes = timeProdInDb.Minutes,
                        WeekDayMaxMinutes = timeProdInDb.WeekDayMaxMinutes,
                        WeekEndMaxMinutes = timeProdInDb.WeekEndMaxMinutes,
                        AppGroupId = timeProdInDb.AppGroupId,
                        ExpiresAfter = timeProdInDb.ExpiresAfter,
                        ExpirationOptions = timeProdInDb.ExpirationOptions,
                        ExpireFromOptions = timeProdInDb.ExpireFromOptions,
                        UsageOptions = timeProdInDb.UsageOptions,
                        UseOrder = timeProdInDb.UseOrder,
                        ExpireAfterType = timeProdInDb.ExpireAfterType,
                        ExpireAtDayTimeMinute = timeProdInDb.ExpireAtDayTimeMinute,

                        Name = timeProdInDb.Name,
                        Description = timeProdInDb.Description,
                        Price = timeProdInDb.Price,
                        Cost = timeProdInDb.Cost,
                        OrderOptions = timeProdInDb.OrderOptions,
                        PurchaseOptions = timeProdInDb.PurchaseOptions,
                        Points = timeProdInDb.Points,
                        PointsPrice = timeProdInDb.PointsPrice,
                        Barcode = timeProdInDb.Barcode,
                        StockOptions = timeProdInDb.StockOptions,
                        StockAlert = timeProdInDb.StockAlert,
                        StockProductId = timeProdInDb.StockProductId,
                        StockProductAmount = timeProdInDb.StockProductAmount,
                        IsDeleted= timeProdInDb.IsDeleted,
                        ProductGroupId = timeProdInDb.ProductGroupId,
                        DisplayOrder = timeProdInDb.DisplayOrder,
                        Guid = timeProdInDb.Guid,

                        CreatedById = timeProdInDb.CreatedById,
                        CreatedTime = timeProdInDb.CreatedTime,
                        ModifiedById = timeProdInDb.ModifiedById,
                        ModifiedTime = timeProdInDb.ModifiedTime
                    };
            return timeProd;
        }

        /// <summary>
        /// Returns only host group ids for the given time product, not full records.
        /// </summary>
        [HttpGet("time/{timeProductId:int}/disallowedhostgroups")]
        public async Task<IEnumerable<int>> DisallowedHostGroupsAsync([FromRoute]int timeProductId)
        {
            using var cx = Service.GetDbNonProxyContext();

            // The result of this lookup is discarded; the query below does not use it.
            await cx.DemandFindAsync<A.ProductTime>(timeProductId);

             // Keeps rows for this time product whose IsDisallowed flag is true and returns their
             // HostGroupId values; rows with the flag false are left out, and a product with no
             // such rows yields an empty list.
             var disallowedTimeHosts = await cx.ProductTimeHostDisallowed.Where(disallowrdTimeProduct => disallowrdTimeProduct.ProductTimeId == timeProductId)
                                               .Where(disallowrdTimeProduct => disallowrdTimeProduct.IsDisallowed)
                                               .Select(disallowrdTimeProduct => disallowrdTimeProduct.HostGroupId)
                                               .ToListAsync();

            return disallowedTimeHosts;
        }

        /// <summary>
        /// Runs baseQuery, then loads bundle contents on the same context so that the mapping code
        /// can read them after it returns. Both callers pass the context that built baseQuery. Null
        /// arguments are rejected with ArgumentNullException before any database work.
        /// </summary>
        private IEnumerable<A.ProductBase> ProductGetInternal(IQueryable<A.ProductBase> baseQuery, DefaultDbContext cx)
        {
            if (baseQuery == null)
            {
                throw new ArgumentNullException(nameof(baseQuery));
            }
            if (cx == null)
            {
                throw new ArgumentNullException(nameof(cx));
            }

            // A single ToList executes the query; the loops below work on these materialized
            // entities.
            var produtList = baseQuery.ToList();

            // Only bundles get extra loading; other product types pass through untouched.
            foreach (var  bundleProduct in produtList.OfType<A.ProductBundle>())
            {
                // Each Load is a separate database round trip. With 3 bundles holding 2 bundled
                // items each, that is 3 loads here and 6 for user prices below, so 10 round trips
                // in all, including the first query.
                cx.Entry(bundleProduct).Collection(bundle => bundle.BundledProducts).Load();

                foreach (var td in bundleProduct.BundledProducts)
                {
                    // Loads the user prices of every bundled item, so the entities reached through
                    // the bundle come back with their prices filled in.
                    cx.Entry(td).Collection(pr => pr.UserPrices).Load();
                }
            }

            return produtList;
        }
    }
}
