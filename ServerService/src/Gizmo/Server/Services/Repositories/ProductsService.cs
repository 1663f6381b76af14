/*
 * Provides create, read, update and soft-delete operations for products of three kinds (plain,
 * time and bundle) stored through Entity Framework Core, and maps between the entity hierarchy and
 * the API models. Reads build a query from filter and expand options and optionally include taxes,
 * images and purchase-availability periods. They then load each period day's times and pass every
 * entity through ProductEntityToDTO. Create and update check name and barcode uniqueness, the
 * product group and any stock target before ProductDTOToEntity builds the entity to save. Each
 * public method opens its own non-proxy context and disposes it on return, so no database state is
 * shared between calls.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SharedLib;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using ProductTime = Gizmo.DAL.Entities.ProductTime;
using ServerService;

namespace Gizmo.Server.Services.Repositories;

/// <summary>
/// Dependencies arrive through the primary constructor and are copied into the readonly fields
/// below.
/// </summary>
[Register(typeof(IProductsService))]
public sealed class ProductsService(
    IGizmoDbContextProviderConcrete dbContextProvider,
    IDatabaseLogService databaseLogService,
    ILogger<ProductsService> logger)
    : IProductsService
{
    #region defines

    /// <summary>
    /// Expand option names come from the model property names and are matched case-insensitively
    /// against filter.Expand, so "producttaxes" and "ProductTaxes" both turn on tax loading.
    /// </summary>
    private const string EXPAND_OPTION_PRODUCT_TAXES = nameof(ProductModel.ProductTaxes);
    private const string EXPAND_OPTION_PRODUCT_IMAGES = nameof(ProductModel.ProductImages);
    private const string EXPAND_OPTION_PRODUCT_PURCHASE_AVAILABILITY =
        nameof(ProductModel.ProductPurchaseAvailability);

    #endregion defines
    
    #region properties

    /// <summary>
    /// Every public method asks this provider for a fresh context inside a using declaration, so
    /// tracked entities never outlive a single call.
    /// </summary>
    private readonly IGizmoDbContextProviderConcrete _dbContextProvider = dbContextProvider;
    private readonly ILogger _logger = logger;
    private ILogger Logger => _logger;
    private readonly IDatabaseLogService _databaseLog = databaseLogService;
    
    #endregion properties

    #region methods
    
    /// <summary>
    /// Maps an entity to a ProductModel, and each include flag gates one optional section. The
    /// caller must already have loaded the matching navigations: Taxes, Images, and Period with its
    /// Days and each day's Times. The get methods load the Times explicitly before calling this.
    /// </summary>
    private ProductModel ProductEntityToDTO(ProductBase product, bool includeTaxes,
        bool includeImages, bool includePurchaseAvailability)
    {
        // Every boolean is decoded from one bit of OrderOptions or StockOptions. For example,
        // OrderOptions holding DisableClient and IsService gives DisallowClientOrder and IsService
        // true and the other two false. ProductType starts as Product and is overwritten below for
        // the time and bundle subclasses.
        var dto = new ProductModel
        {
            Id = product.Id,
            ProductType = ProductType.Product,
            ProductGroupId = product.ProductGroupId,
            Name = product.Name,
            Description = product.Description,
            Price = product.Price,
            Cost = product.Cost,
            Points = product.Points,
            PointsPrice = product.PointsPrice,
            Barcode = product.Barcode,
            DisallowClientOrder = product.OrderOptions.HasFlag(OrderOptionType.DisableClient),
            RestrictGuestSale = product.OrderOptions.HasFlag(OrderOptionType.RestrictGuestSale),
            RestrictSale = product.OrderOptions.HasFlag(OrderOptionType.AgeRestricted),
            IsService = product.OrderOptions.HasFlag(OrderOptionType.IsService),
            PurchaseOptions = product.PurchaseOptions,
            EnableStock = product.StockOptions.HasFlag(StockOptionType.Enable),
            DisallowSaleIfOutOfStock = product.StockOptions.HasFlag(StockOptionType.DisallowSaleIfOutOfStock),
            StockAlert = product.StockOptions.HasFlag(StockOptionType.StockAlert),
            StockTargetDifferentProduct =
                product.StockOptions.HasFlag(StockOptionType.StockTargetDifferentProduct),
            StockAlertThreshold = product.StockAlert,
            StockTargetProductId = product.StockProductId,
            StockProductAmount = product.StockProductAmount,
            IsDeleted = product.IsDeleted,
            DisplayOrder = product.DisplayOrder,
            Guid = product.Guid
        };

        if (includePurchaseAvailability)
        {
            // The availability model is created whenever it is requested, even with no Period, so
            // the client gets an empty object rather than null.
            dto.ProductPurchaseAvailability = new ProductPurchaseAvailabilityModel();
            if (product.Period is not null)
            {
                // DateRange and TimeRange are separate flags; a period can have either one, both
                // or neither, and each only fills its own fields.
                if (product.Period.Options.HasFlag(PeriodOptionType.DateRange))
                {
                    dto.ProductPurchaseAvailability.DateRange = true;
                    dto.ProductPurchaseAvailability.StartDate = product.Period.StartDate;
                    dto.ProductPurchaseAvailability.EndDate = product.Period.EndDate;
                }

                if (product.Period.Options.HasFlag(PeriodOptionType.TimeRange))
                {
                    dto.ProductPurchaseAvailability.TimeRange = true;
                    if (product.Period.Days is not null)
                    {
                        var days = new List<ProductModelAvailabilityDay>();
                        foreach (var day in product.Period.Days)
                        {
                            // DayTimesAvailable holds a deferred Select over day.Times that runs
                            // only when enumerated. It reads the Times collection through that
                            // lazy query, so the collection has to be loaded while the context is
                            // still alive.
                            var d = new ProductModelAvailabilityDay()
                            {
                                Day = day.Day,
                                DayTimesAvailable = day.Times.Select(a => new ProductModelAvailabilityDayTime()
                                {
                                    StartSecond = a.StartSecond,
                                    EndSecond = a.EndSecond
                                })
                            };
                            days.Add(d);
                        }

                        dto.ProductPurchaseAvailability.DaysAvailable = days;
                    }
                }
            }
        }
        
        // ProductTime and ProductBundle are subclasses of ProductBase, so these type tests pick
        // the real kind and replace the default ProductType set above.
        if (product is ProductTime pt)
        {
            dto.ProductType = ProductType.Time;
            dto.TimeProduct = new Gizmo.Web.Api.Models.ProductTimeModel
            {
                Minutes = pt.Minutes,
                ExpiresAfter = pt.ExpiresAfter,
                ExpireAfterTime = pt.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpireAfterTime),
                ExpireAtDayTime = pt.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpireAtDayTime),
                ExpiresAtLogout = pt.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpireAtLogout),
                ExpiresFrom = pt.ExpireFromOptions,
                UseOrder = pt.UseOrder,
                ExpireAfterType = pt.ExpireAfterType,
                ExpireAtDayTimeMinute = pt.ExpireAtDayTimeMinute,
            };
        }

        if (product is ProductBundle pb)
        {
            dto.ProductType = ProductType.Bundle;
            dto.Bundle = new Gizmo.Web.Api.Models.ProductBundleModel
            {
                SelfStock = pb.BundleStockOptions.HasFlag(BundleStockOptionType.SelfStock)
            };
        }

        // Taxes and images are copied only when requested and when the navigation is not null;
        // otherwise ProductTaxes and ProductImages keep the model's defaults.
        if (product.Taxes is not null && includeTaxes)
        {
            var taxes = new List<ProductTaxModel>();
            foreach (var tax in product.Taxes)
            {
                taxes.Add(new ProductTaxModel
                {
                    Id = tax.Id,
                    ProductId = tax.ProductId,
                    TaxId = tax.TaxId,
                    UseOrder = tax.UseOrder,
                    IsEnabled = tax.IsEnabled,
                });
            }

            dto.ProductTaxes = taxes;
        }

        if (product.Images is not null && includeImages)
        {
            var images = new List<ProductImageModel>();
            foreach (var image in product.Images)
            {
                images.Add(new ProductImageModel
                {
                    Id = image.Id,
                    ProductId = image.ProductId,
                    Image = image.Image
                });
            }

            dto.ProductImages = images;
        }

        return dto;
    }

    /// <summary>
    /// Builds a new entity of the subclass matching productType and copies the model onto it. The
    /// type is passed separately so that UpdateProductAsync can supply the stored kind instead of
    /// the requested one. Flag fields start at the new entity's defaults and gain one bit per true
    /// boolean.
    /// </summary>
    private ProductBase ProductDTOToEntity(IProductModel product, ProductType productType)
    {
        ProductBase entity = null;

        if (productType == ProductType.Product)
        {
            entity = new Product();
        }

        // Reads product.TimeProduct directly; CreateProductAsync rejects a time product without it
        // before getting here.
        if (productType == ProductType.Time)
        {
            entity = new ProductTime();
            var entityProductTime = (ProductTime)entity;
            entityProductTime.Minutes = product.TimeProduct.Minutes;
            entityProductTime.ExpiresAfter = product.TimeProduct.ExpiresAfter;
            // Each true boolean ORs in one expiration flag. For example, ExpireAfterTime and
            // ExpiresAtLogout both true give ExpireAfterTime | ExpireAtLogout.
            if (product.TimeProduct.ExpireAfterTime)
            {
                entityProductTime.ExpirationOptions = entityProductTime.ExpirationOptions
                                                      | ProductTimeExpirationOptionType.ExpireAfterTime;
            }

            if (product.TimeProduct.ExpireAtDayTime)
            {
                entityProductTime.ExpirationOptions = entityProductTime.ExpirationOptions
                                                      | ProductTimeExpirationOptionType.ExpireAtDayTime;
            }

            if (product.TimeProduct.ExpiresAtLogout)
            {
                entityProductTime.ExpirationOptions = entityProductTime.ExpirationOptions
                                                      | ProductTimeExpirationOptionType.ExpireAtLogout;
            }

            entityProductTime.ExpireFromOptions = product.TimeProduct.ExpiresFrom;
            entityProductTime.UseOrder = product.TimeProduct.UseOrder;
            entityProductTime.ExpireAfterType = product.TimeProduct.ExpireAfterType;
            entityProductTime.ExpireAtDayTimeMinute = product.TimeProduct.ExpireAtDayTimeMinute;
        }

        if (productType == ProductType.Bundle)
        {
            entity = new ProductBundle();
            var entityBundle = (ProductBundle)entity;
            // Reads product.Bundle directly; CreateProductAsync rejects a bundle without it before
            // calling.
            if (product.Bundle.SelfStock)
            {
                entityBundle.BundleStockOptions = entityBundle.BundleStockOptions
                                                  | BundleStockOptionType.SelfStock;
            }
        }

        // The Id is copied only from models that implement IModelIntIdentifier. Otherwise it stays
        // at its default, and CreateProductAsync reads the key assigned on save.
        if (product is IModelIntIdentifier pi)
        {
            entity.Id = pi.Id;
        }

        entity.ProductGroupId = product.ProductGroupId;
        entity.Name = product.Name;
        entity.Description = product.Description;
        entity.Price = product.Price;
        entity.Cost = product.Cost;
        entity.Points = product.Points;
        entity.PointsPrice = product.PointsPrice;
        entity.Barcode = product.Barcode;
        // Order booleans are ORed into OrderOptions one at a time, mirroring the decoding in
        // ProductEntityToDTO so a model survives a round trip.
        if (product.DisallowClientOrder)
        {
            entity.OrderOptions = entity.OrderOptions
                                  | OrderOptionType.DisableClient;
        }

        if (product.RestrictGuestSale)
        {
            entity.OrderOptions = entity.OrderOptions
                                  | OrderOptionType.RestrictGuestSale;
        }

        if (product.RestrictSale)
        {
            entity.OrderOptions = entity.OrderOptions
                                  | OrderOptionType.AgeRestricted;
        }

        if (product.IsService)
        {
            entity.OrderOptions = entity.OrderOptions | OrderOptionType.IsService;
        }

        // PurchaseOptions is copied as a whole value rather than decoded into booleans.
        entity.PurchaseOptions = product.PurchaseOptions;

        // Stock booleans are ORed into StockOptions the same way, using the inverse of the mapping
        // in ProductEntityToDTO.
        if (product.EnableStock)
        {
            entity.StockOptions = entity.StockOptions
                                  | StockOptionType.Enable;
        }

        if (product.DisallowSaleIfOutOfStock)
        {
            entity.StockOptions = entity.StockOptions
                                  | StockOptionType.DisallowSaleIfOutOfStock;
        }

        if (product.StockAlert)
        {
            entity.StockOptions = entity.StockOptions
                                  | StockOptionType.StockAlert;
        }

        if (product.StockTargetDifferentProduct)
        {
            entity.StockOptions = entity.StockOptions
                                  | StockOptionType.StockTargetDifferentProduct;
        }

        // Names differ between the two sides: the model's StockAlertThreshold is stored as
        // StockAlert and StockTargetProductId as StockProductId.
        entity.StockAlert = product.StockAlertThreshold;
        entity.StockProductId = product.StockTargetProductId;
        entity.StockProductAmount = product.StockProductAmount;
        entity.IsDeleted = product.IsDeleted;
        entity.DisplayOrder = product.DisplayOrder;

        // Guid is not set here. Create assigns a new one, and update marks it unmodified so the
        // stored value stays.
        return entity;
    }
    
    #endregion methods

    #region ICrudRepository

    /// <summary>
    /// Returns one page of products. It computes the expand flags, adds includes and filters,
    /// paginates in the database, loads the times for each paged product's days, and maps the
    /// entities to models.
    /// </summary>
    public async Task<PagedList<ProductModel>> GetProductsAsync(ProductsFilter filter)
    {
        // A null Expand list counts as no expansions through the null-conditional and ?? false.
        var includeTaxes = filter.Expand?.Any(a =>
                a.Equals(EXPAND_OPTION_PRODUCT_TAXES, StringComparison.OrdinalIgnoreCase)) ??
                           false;
        var includeImages = filter.Expand?.Any(a =>
                a.Equals(EXPAND_OPTION_PRODUCT_IMAGES, StringComparison.OrdinalIgnoreCase)) ??
                            false;
        var includePurchaseAvailability = filter.Expand?.Any(a =>
                a.Equals(EXPAND_OPTION_PRODUCT_PURCHASE_AVAILABILITY, StringComparison.OrdinalIgnoreCase)) ??
                                          false;
        // The context stays open until the method returns, which the per-day Times loads below
        // depend on.
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        var queryable = cx.Products.AsQueryable();
        if (includeTaxes)
        {
            queryable = queryable.Include(a => a.Taxes);
        }

        if (includeImages)
        {
            queryable = queryable.Include(a => a.Images);
        }
        
        if (includePurchaseAvailability)
        {
            // Including Period.Days brings the period and its days but not each day's Times, which
            // are loaded separately after paging.
            queryable = queryable.Include(a => a.Period.Days);
        }

        // Type filtering uses EF type tests on the product hierarchy; a ProductType outside the
        // three handled cases leaves the query unfiltered.
        if (filter.ProductType != null)
        {
            switch (filter.ProductType)
            {
                case ProductType.Product:
                    queryable = queryable.Where(a => a is Product);
                    break;
                case ProductType.Time:
                    queryable = queryable.Where(a => a is ProductTime);
                    break;
                case ProductType.Bundle:
                    queryable = queryable.Where(a => a is ProductBundle);
                    break;
            }
        }

        if (filter.ProductGroupId != null)
        {
            queryable = queryable.Where(a => a.ProductGroupId == filter.ProductGroupId);
        }

        // An empty or null name skips filtering; otherwise the name is matched as a substring in
        // the database query.
        if (!string.IsNullOrEmpty(filter.ProductName))
        {
            queryable = queryable.Where(a => a.Name.Contains(filter.ProductName));
        }
        
        // With IsDeleted null, deleted and active products are both returned; true or false
        // selects only that state.
        if (filter.IsDeleted != null)
        {
            queryable = queryable.Where(a => a.IsDeleted == filter.IsDeleted.Value);   
        }

        // Paging runs on the composed query with the filter's paging settings, so only the
        // returned page is loaded and mapped.
        var pagedList =
            await queryable.PaginateAsync<ProductBase, ProductModel>(filter);
        var resultList = new List<ProductModel>();
        foreach (var item in pagedList.Data)
        {
            // Each paged product with a period costs one extra query per day to fill its Times
            // before mapping reads them.
            if (includePurchaseAvailability && item.Period is not null)
            {
                foreach (var period in item.Period.Days)
                {
                    await cx.Entry(period).Collection(a => a.Times).LoadAsync();
                }
            }
            
            var dto = ProductEntityToDTO(item, includeTaxes, includeImages, includePurchaseAvailability);
            resultList.Add(dto);
        }

        // The entity page's cursors are carried over unchanged so the client can ask for the next
        // or previous page.
        return new PagedList<ProductModel>(resultList)
        {
            PrevCursor = pagedList.PrevCursor,
            NextCursor = pagedList.NextCursor,
        };
    }

    /// <summary>
    /// Fetches one product with the same expand handling as the list method. It throws
    /// EntityNotFoundException when no row has the id, and it does not filter out soft-deleted
    /// products.
    /// </summary>
    public async Task<ProductModel> GetProductByIdAsync(int id, ModelFilterOptions options)
    {
        var includeTaxes =
            options.Expand?.Any(a => a.Equals(EXPAND_OPTION_PRODUCT_TAXES, StringComparison.OrdinalIgnoreCase)) ??
            false;
        var includeImages =
            options.Expand?.Any(a => a.Equals(EXPAND_OPTION_PRODUCT_IMAGES, StringComparison.OrdinalIgnoreCase)) ??
            false;
        var includePurchaseAvailability =
            options.Expand?.Any(a =>
                a.Equals(EXPAND_OPTION_PRODUCT_PURCHASE_AVAILABILITY, StringComparison.OrdinalIgnoreCase)) ??
            false;
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        var queryable = cx.Products.Where(a => a.Id == id);
        if (includeTaxes)
        {
            queryable = queryable.Include(a => a.Taxes);
        }

        if (includeImages)
        {
            queryable = queryable.Include(a => a.Images);
        }
        
        if (includePurchaseAvailability)
        {
            queryable = queryable.Include(a => a.Period.Days);
        }

        var entity = await queryable.FirstOrDefaultAsync();
        if (entity is null)
        {
            throw new EntityNotFoundException(id, typeof(ProductModel));
        }

        // Times are loaded before mapping because the deferred projection in ProductEntityToDTO
        // reads them from these day entities.
        if (includePurchaseAvailability && entity.Period is not null)
        {
            foreach (var period in entity.Period.Days)
            {
                await cx.Entry(period).Collection(a => a.Times).LoadAsync();
            }
        }
        
        var dto = ProductEntityToDTO(entity, includeTaxes, includeImages, includePurchaseAvailability);

        return dto;
    }

    /// <summary>
    /// Validates the request, maps it to a new entity, runs the uniqueness and reference checks,
    /// and inserts the entity. The first failing check throws, and nothing is saved.
    /// </summary>
    public async Task<CreateResult> CreateProductAsync(ProductModelCreate item)
    {
        // These sub-models are required before mapping because ProductDTOToEntity reads their
        // fields without null checks.
        if (item.ProductType == ProductType.Bundle)
        {
            if (item.Bundle == null)
            {
                throw new InvalidPropertyException(nameof(item.Bundle), $"Field {nameof(item.Bundle)} is required.");
            }
        }

        if (item.ProductType == ProductType.Time)
        {
            if (item.TimeProduct == null)
            {
                throw new InvalidPropertyException(nameof(item.TimeProduct), $"Field {nameof(item.TimeProduct)} is required.");
            }
        }

        // With stock disabled, the target fields are cleared on the request itself, so the new
        // product never points at another product's stock.
        if (!item.EnableStock)
        {
            item.StockTargetDifferentProduct = false;
            item.StockTargetProductId = null;
        }

        var entity = ProductDTOToEntity(item, item.ProductType);
        // A fresh Guid is generated on the server for every created product.
        entity.Guid = Guid.NewGuid();

        using var cx = _dbContextProvider.GetDbNonProxyContext();
        // Name uniqueness is an exact-equality test against every stored product, including
        // soft-deleted ones.
        var productExists = await cx.Products.AnyAsync(a => a.Name == item.Name);
        if (productExists)
        {
            throw new NonUniqueEntityValueException
                (nameof(item.Name), item.Name, typeof(ProductModelCreate));
        }

        // A null or empty barcode skips the check, so any number of products may have no barcode.
        if (!string.IsNullOrEmpty(item.Barcode))
        {
            var productBarcodeExists = await cx.Products.AnyAsync(a => a.Barcode == item.Barcode);
            if (productBarcodeExists)
            {
                throw new NonUniqueEntityValueException
                    (nameof(item.Barcode), item.Barcode, typeof(ProductModelCreate));
            }
        }

        var productGroupExists = await cx.ProductGroups.AnyAsync(a => a.Id == item.ProductGroupId);
        if (!productGroupExists)
        {
            throw new EntityNotFoundException(item.ProductGroupId, typeof(ProductGroupModel));
        }

        // When stock targets another product, that product must exist and have
        // StockOptionType.Enable set. The amount must also be positive: 0.00 is rejected and 0.01
        // is accepted.
        if (item.EnableStock && item.StockTargetDifferentProduct)
        {
            if (item.StockTargetProductId.HasValue)
            {
                var selectedProduct = await cx.Products.FirstOrDefaultAsync
                    (a => a.Id == item.StockTargetProductId.Value);
                if (selectedProduct == null)
                {
                    throw new EntityNotFoundException(item.StockTargetProductId.Value, typeof(ProductModel));
                }

                if (!selectedProduct.StockOptions.HasFlag(StockOptionType.Enable))
                {
                    throw new StockException(StockExceptionErrorCodes.EnableStockOptionNotSet);
                }

                if (item.StockProductAmount <= 0.00M)
                {
                    throw new InvalidPropertyException(nameof(item.StockProductAmount),
                        "StockProductAmount must be greater or equal to 0.01.");
                }
            }
            else
            {
                throw new InvalidPropertyException(nameof(item.StockTargetProductId),
                    $"Field {nameof(item.StockTargetProductId)} is required.");
            }
        }

        if (entity is ProductTime spt)
        {
            // Each new time product goes after all existing ones: with stored UseOrder values 1, 4
            // and 2 the new one gets 5, and with none it gets 1. The nullable Max is null on an
            // empty table, counted as 0. The UseOrder copied from the request is discarded here.
            spt.UseOrder = (cx.ProductTimes
                                .Max(x => (int?)x.UseOrder) ?? 0) + 1;
        }

        // Once SaveChangesAsync completes, entity.Id holds the stored key, which is returned as
        // the created Id.
        cx.Products.Add(entity);
        await cx.SaveChangesAsync();
        return new CreateResult
        {
            Id = (int)entity.Id
        };
    }

    /// <summary>
    /// Checks uniqueness and references like create, with each uniqueness test excluding the
    /// product's own Id. It then overwrites the stored row with an entity built from the request.
    /// </summary>
    public async Task<UpdateResult> UpdateProductAsync(ProductModelUpdate item)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        var productExists = await cx.Products.AnyAsync(a => a.Name == item.Name && a.Id != item.Id);
        if (productExists)
        {
            throw new NonUniqueEntityValueException
                (nameof(item.Name), item.Name, typeof(ProductModelUpdate));
        }

        if (!string.IsNullOrEmpty(item.Barcode))
        {
            var productBarcodeExists = await cx.Products
                .AnyAsync(a => a.Barcode == item.Barcode && a.Id != item.Id);
            if (productBarcodeExists)
            {
                throw new NonUniqueEntityValueException
                    (nameof(item.Barcode), item.Barcode, typeof(ProductModelUpdate));
            }
        }

        var productGroupExists =
            await cx.ProductGroups.AnyAsync(a => a.Id == item.ProductGroupId);
        if (!productGroupExists)
        {
            throw new EntityNotFoundException(item.ProductGroupId, typeof(ProductGroupModel));
        }

        if (item.EnableStock && item.StockTargetDifferentProduct)
        {
            if (item.StockTargetProductId.HasValue)
            {
                var selectedProduct = await cx.Products.FirstOrDefaultAsync
                    (a => a.Id == item.StockTargetProductId.Value);
                if (selectedProduct == null)
                {
                    throw new EntityNotFoundException(item.StockTargetProductId.Value, typeof(ProductModel));
                }

                if (!selectedProduct.StockOptions.HasFlag(StockOptionType.Enable))
                {
                    throw new StockException(StockExceptionErrorCodes.EnableStockOptionNotSet);
                }
            }
            else
            {
                throw new InvalidPropertyException(nameof(item.StockTargetProductId),
                    $"Field {nameof(item.StockTargetProductId)} is required.");
            }
        }

        // The stored entity is loaded only to confirm it exists and to learn its subclass.
        var entity = await cx.Products.FirstOrDefaultAsync(a => a.Id == item.Id);
        if (entity == null)
        {
            throw new EntityNotFoundException(item.Id, typeof(ProductModel));
        }

        // Detaching is required because attaching the new instance with the same key while this
        // one is tracked would make EF throw.
        cx.Entry(entity).State = EntityState.Detached;

        // The kind comes from the stored entity, so an update can never change a product between
        // plain, time and bundle.
        var type = ProductType.Product;
        if (entity is ProductTime)
        {
            type = ProductType.Time;
        }

        if (entity is ProductBundle)
        {
            type = ProductType.Bundle;
        }

        var updateProductEntity = ProductDTOToEntity(item, type);
        // Marking the whole entity Modified writes every mapped column from the request, including
        // flags left false by the mapper. Guid is excluded so the stored value is kept even though
        // the new entity never sets it.
        cx.Entry(updateProductEntity).State = EntityState.Modified;
        cx.Entry(updateProductEntity).Property(a => a.Guid).IsModified = false;
        await cx.SaveChangesAsync();
        return new UpdateResult();
    }

    /// <summary>
    /// Soft-deletes a product by setting IsDeleted. It throws if the id is unknown or if an active
    /// product uses it as its stock target.
    /// </summary>
    public async Task<DeleteResult> DeleteProductAsync(int id)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        var entity = await cx.Products.FirstOrDefaultAsync(a => a.Id == id);
        if (entity == null)
        {
            throw new EntityNotFoundException(id, typeof(ProductModel));
        }

        // Only non-deleted products block deletion; a soft-deleted product that still points at
        // this id does not.
        var productTargetsThis = await cx.Products.AnyAsync(a => !a.IsDeleted && a.StockProductId == id);
        if (productTargetsThis)
        {
            throw new EntityInUseException<ProductModel>(
                id,
                "Cannot delete a product that is the stock target of another product.");
        }

        // The row stays in the table, so GetProductByIdAsync still returns it, while a list
        // filtered on IsDeleted false hides it.
        entity.IsDeleted = true;
        await cx.SaveChangesAsync();
        return new DeleteResult();
    }
    #endregion ICrudRepository
}
