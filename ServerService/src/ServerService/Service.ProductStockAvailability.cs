/*
 * Works out available stock for one product by id, or for a filtered page of products. Both
 * methods first collect the ids whose stock matters: the product, the product its stock targets,
 * and for bundles each bundled product and that product's target. They then load one
 * ProductStockInfo per id with the latest on-hand value and attach bundle contents. Each entry is
 * passed, with the whole loaded set, to CalculateStockInfo, and a null on-hand result is reported
 * as 0. Each call opens its own database context and disposes it on return.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using Web = Gizmo.Web;
using Exceptions = Gizmo.Server.Exceptions;

namespace ServerService
{
    public partial class Service :
        IApplicationExecutablesRepository, 
        IProductsRepository
    {
        /// <summary>
        /// Throws EntityNotFoundException when no product has the id, and a StockException with
        /// StockNotEnabled when EnableStock is not set; otherwise returns the id and the calculated
        /// on-hand amount.
        /// </summary>
        public async Task<Gizmo.Web.Api.Models.ProductStockModel> GetProductStockAvailability(int id)
        {
            using var db = GetDbNonProxyContext();
            var product = await db.Products.Where(a => a.Id == id).FirstOrDefaultAsync();

            if (product == null) throw new EntityNotFoundException(id, typeof(Gizmo.Web.Api.Models.ProductModel));
            if (!product.StockOptions.HasFlag(SharedLib.StockOptionType.EnableStock)) throw new Exceptions.StockException(Exceptions.StockExceptionErrorCodes.StockNotEnabled);


            // The requested id always goes in first; the target or bundle ids added below give
            // CalculateStockInfo the rows it needs to resolve this product's stock.
            var requiredProductIds = new List<int>();

            requiredProductIds.Add(id);

            // A product with a target contributes only that target, even if it is a bundle; for
            // example, product 5 targeting product 9 yields ids 5 and 9. Bundle contents are read
            // only when there is no usable target.
            if (product.StockOptions.HasFlag(SharedLib.StockOptionType.TargetDifferentProduct) && product.StockProductId.HasValue)
                requiredProductIds.Add(product.StockProductId.Value);
            else if (product is ProductBundle)
            {
                // Include loads each bundled item's product so that its stock options and target
                // can be checked without another query.
                var ps = await db.BundleProducts.Include(a => a.Product).Where(a => a.ProductBundleId == id).ToListAsync();
                foreach (var p in ps)
                {
                    requiredProductIds.Add(p.ProductId);

                    // Only one level of targeting is followed: a bundled item's target is added,
                    // but that target's own target is not.
                    if (p.Product.StockOptions.HasFlag(SharedLib.StockOptionType.TargetDifferentProduct) && p.Product.StockProductId.HasValue)
                        requiredProductIds.Add(p.Product.StockProductId.Value);
                }
            }

            // The list Contains becomes an IN filter, so each product is loaded once however often
            // its id was added. OnHand comes from the transaction with the highest id, and is the
            // default when the product has no transactions.
            var productRawStock = await db.Products.Where(a => requiredProductIds.Contains(a.Id)).Select(a => new ProductStockInfo()
            {
                Id = a.Id,
                StockProductId = a.StockProductId,
                StockProductAmount = a.StockProductAmount,

                EnableStock = a.StockOptions.HasFlag(SharedLib.StockOptionType.EnableStock),
                DisallowSaleIfOutOfStock = a.StockOptions.HasFlag(SharedLib.StockOptionType.DisallowSaleIfOutOfStock),
                TargetDifferentProduct = a.StockOptions.HasFlag(SharedLib.StockOptionType.TargetDifferentProduct),


                OnHand = a.StockTransactions.OrderByDescending(transaction => transaction.Id).Select(transaction => transaction.OnHand).FirstOrDefault(),
                IsBundle = (a is ProductBundle),
                BundleSelfStock = (a is ProductBundle && ((ProductBundle)a).BundleStockOptions.HasFlag(SharedLib.BundleStockOptionType.BundleSelfStock))
            }).ToListAsync();

            // Bundle contents are filled by a separate query per bundle, because the projection
            // above leaves BundledProducts unset.
            foreach (var item in productRawStock.Where(a => a.IsBundle))
            {
                item.BundledProducts = await db.BundleProducts.Where(a => a.ProductBundleId == item.Id).Select(bp => new Gizmo.Web.Api.Models.ProductBundledModel()
                {
                    ProductId = bp.ProductId,
                    Quantity = bp.Quantity,
                }).ToListAsync();
            }

            // Every entry is calculated against the whole list, so a product can use the values of
            // its target or bundled items; only the requested product's result is kept.
            var models = productRawStock.Select(product => CalculateStockInfo(product, productRawStock)).ToList();
            var result = models.Where(a => a.Id == id).SingleOrDefault();
            var m = new Gizmo.Web.Api.Models.ProductStockModel()
            {
                Id = result.Id,
                OnHand = result.OnHand ?? 0,
            };

            return m;
        }

        /// <summary>
        /// Unlike the single-id overload, this does not throw for missing or stock-disabled
        /// products; a page product without EnableStock is simply not looked up.
        /// </summary>
        public async Task<Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.ProductStockModel>> GetProductStockAvailability(Gizmo.Web.Api.Models.ProductsStockFilter filter)
        {
            using var db = GetDbNonProxyContext();

            var queryable = db.Products.AsQueryable();
            // A blank or whitespace query applies no name filter.
            if (string.IsNullOrWhiteSpace(filter.Query) == false)
                queryable = queryable.Where(a => a.Name.Contains(filter.Query));

            // Paging by Order happens before stock options are checked, so the returned count can
            // differ from PageSize: disabled products drop out and pulled-in products are added.
            var products = await queryable.OrderBy(a => a.Order).Skip(filter.Start).Take(filter.PageSize).ToListAsync();

            var requiredProductIds = new List<int>();

            foreach (var product in products)
            {
                if (product.StockOptions.HasFlag(SharedLib.StockOptionType.EnableStock) == false) continue;

                requiredProductIds.Add(product.Id);

                // As in the single-product path, a set target takes the place of any bundle
                // contents.
                if (product.StockOptions.HasFlag(SharedLib.StockOptionType.TargetDifferentProduct) && product.StockProductId.HasValue)
                    requiredProductIds.Add(product.StockProductId.Value);
                else if (product is ProductBundle)
                {
                    // A bundle's items, and the products they target, are needed to work out its
                    // stock even when they are not on this page.
                    foreach (var p in await db.BundleProducts.Include(a => a.Product).Where(a => a.ProductBundleId == product.Id).ToListAsync())
                    {
                        requiredProductIds.Add(p.ProductId);

                        if (p.Product.StockOptions.HasFlag(SharedLib.StockOptionType.TargetDifferentProduct) && p.Product.StockProductId.HasValue)
                            requiredProductIds.Add(p.Product.StockProductId.Value);
                    }
                }
            }

            // Several products on a page may target or bundle the same product, so duplicates are
            // removed before the query.
            requiredProductIds = requiredProductIds.Distinct().ToList();
            var productRawStock = await db.Products.Where(a => requiredProductIds.Contains(a.Id)).Select(a => new ProductStockInfo()
            {
                Id = a.Id,
                StockProductId = a.StockProductId,
                StockProductAmount = a.StockProductAmount,

                EnableStock = a.StockOptions.HasFlag(SharedLib.StockOptionType.EnableStock),
                DisallowSaleIfOutOfStock = a.StockOptions.HasFlag(SharedLib.StockOptionType.DisallowSaleIfOutOfStock),
                TargetDifferentProduct = a.StockOptions.HasFlag(SharedLib.StockOptionType.TargetDifferentProduct),


                OnHand = a.StockTransactions.OrderByDescending(transaction => transaction.Id).Select(transaction => transaction.OnHand).FirstOrDefault(),
                IsBundle = (a is ProductBundle),
                BundleSelfStock = (a is ProductBundle && ((ProductBundle)a).BundleStockOptions.HasFlag(SharedLib.BundleStockOptionType.BundleSelfStock))
            }).ToListAsync();

            foreach (var item in productRawStock.Where(a => a.IsBundle))
            {
                item.BundledProducts = await db.BundleProducts.Where(a => a.ProductBundleId == item.Id).Select(bp => new Gizmo.Web.Api.Models.ProductBundledModel()
                {
                    ProductId = bp.ProductId,
                    Quantity = bp.Quantity,
                }).ToListAsync();
            }

            // Name and StockOptions below are looked up among the page's products only, so entries
            // pulled in only as targets or bundle items get a null Name and default StockOptions.
            var models = productRawStock.Select(product => CalculateStockInfo(product, productRawStock)).ToList();



            // The list contains both the page's products and any target or bundled products pulled
            // in for them, one entry per distinct id.
            return new Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.ProductStockModel>()
            {
                PageSize = filter.PageSize,
                Query = filter.Query,
                List = models.Select(item => new Gizmo.Web.Api.Models.ProductStockModel()
                {
                    Id = item.Id,
                    Name = products.Where(p => p.Id == item.Id).Select(p => p.Name).FirstOrDefault(),
                    OnHand = item.OnHand ?? 0,
                    StockOptions = products.Where(p => p.Id == item.Id).Select(p => p.StockOptions).FirstOrDefault()
                }).ToList()
            };
        }
    }
}
