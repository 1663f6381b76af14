/*
 * Stores and edits per-product data: the weekly availability schedule of time products, product
 * images, per-user-group prices of products, and per-user-group prices of items inside bundles.
 * Each method opens its own non-proxy context from GetDbNonProxyContext and disposes it before
 * returning. It loads the owning product or row first, throwing EntityNotFoundException when it is
 * absent and ProductException when the product's type does not allow the operation. It then
 * changes tracked entities and saves once. These methods keep no state of their own between calls,
 * and the create methods return the key that is filled in on save.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Xml.Linq;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using SharedLib;


namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete,
        IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Checks every submitted time range before opening the database, so a bad range throws
        /// with nothing changed. It then upserts the ProductTimePeriod that shares the product's id
        /// and replaces its options, dates, days and time ranges with the submitted ones.
        /// </summary>
        public async Task<UpdateResult> UpdateUsageAvailabilityAsync(int id, ProductTimeUsageAvailabilityModel timeProductUsageAvailability)
        {
            // 30 * 60 = 1800 seconds, so ranges must start and end on half-hour boundaries.
            const int periodStep = 30 * 60; // seconds
            if (timeProductUsageAvailability.DaysAvailable != null)
            {
                foreach (var dayAvailable in timeProductUsageAvailability.DaysAvailable)
                {
                    if (dayAvailable.DayTimesAvailable != null)
                    {
                        foreach (var dayTimeAvailable in dayAvailable.DayTimesAvailable)
                        {
                            // For example, StartSecond 3600 passes because 3600 % 1800 == 0, while
                            // 4000 fails because 4000 % 1800 == 400.
                            if (dayTimeAvailable.StartSecond % periodStep != 0)
                            {
                                throw new InvalidPropertyException(nameof(dayTimeAvailable.StartSecond),
                                    $"StartSecond must be multiple of {periodStep}.");
                            }

                            if (dayTimeAvailable.EndSecond % periodStep != 0)
                            {
                                throw new InvalidPropertyException(nameof(dayTimeAvailable.EndSecond),
                                    $"EndSecond must be multiple of {periodStep}.");
                            }

                            // Equal bounds are rejected too, so a zero-length range such as
                            // 3600..3600 throws. This check reports the EndSecond property.
                            if (dayTimeAvailable.StartSecond >= dayTimeAvailable.EndSecond)
                            {
                                throw new InvalidPropertyException(nameof(dayTimeAvailable.EndSecond),
                                    "StartSecond should be less than EndSecond.");
                            }
                        }
                    }
                }
            }

            using (var cx = GetDbNonProxyContext())
            {
                var product = await cx.Products.Where(a => a.Id == id).FirstOrDefaultAsync();
                if (product == null)
                    throw new EntityNotFoundException(id, typeof(ProductModel));

                // Availability periods are only kept for ProductTime products; any other product
                // type is rejected before a period row can be created.
                if (product is not ProductTime)
                {
                    throw new ProductException(ProductExceptionErrorCode.CannotModifyThisProduct);
                }

                // The period's key is the product id, so each product has at most one period. Days
                // is included so the existing days can be compared with the request below.
                var entity = await cx.ProductTimePeriods.Include(a => a.Days).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (entity == null)
                {
                    entity = new ProductTimePeriod
                    {
                        Id = id
                    };
                    cx.ProductTimePeriods.Add(entity);
                }

                // Options is rebuilt from zero on every call, so a flag the request leaves false
                // is cleared in the database. DateRange and TimeRange are combined with bitwise
                // OR. StartDate and EndDate are written whether or not DateRange is set.
                entity.Options = 0;
                if (timeProductUsageAvailability.DateRange)
                    entity.Options |= PeriodOptionType.DateRange;
                entity.StartDate = timeProductUsageAvailability.StartDate;
                entity.EndDate = timeProductUsageAvailability.EndDate;
                if (timeProductUsageAvailability.TimeRange)
                    entity.Options |= PeriodOptionType.TimeRange;

                // Stored days whose Day value is absent from the request are deleted. When
                // DaysAvailable is null, the ?. yields null for every day, so all existing days
                // are removed. The list copy keeps the loop off the tracked collection while rows
                // are marked for removal.
                if (entity.Days != null)
                {
                    var daysToRemove = entity.Days.ToList();
                    foreach (var day in daysToRemove)
                    {
                        var dayAvailable =
                            timeProductUsageAvailability.DaysAvailable?.Where(a => a.Day == day.Day).FirstOrDefault();
                        if (dayAvailable == null)
                            cx.ProductTimePeriodDays.Remove(day);
                    }
                }

                if (timeProductUsageAvailability.DaysAvailable != null)
                {
                    foreach (var day in timeProductUsageAvailability.DaysAvailable)
                    {
                        // Days are matched by their Day value. A day with no stored match is built
                        // fresh, together with all of its submitted time ranges.
                        var currentDay = entity.Days?.Where(a => a.Day == day.Day).FirstOrDefault();
                        if (currentDay == null)
                        {
                            currentDay = new ProductTimePeriodDay
                            {
                                Day = day.Day
                            };
                            if (day.DayTimesAvailable != null)
                            {
                                foreach (var timeRange in day.DayTimesAvailable)
                                {
                                    currentDay.Times.Add(new ProductTimePeriodDayTime
                                    {
                                        StartSecond = timeRange.StartSecond,
                                        EndSecond = timeRange.EndSecond
                                    });
                                }
                            }

                            entity.Days.Add(currentDay);
                        }
                        else
                        {
                            // Times was not included by the query above, so it is loaded
                            // explicitly here. Every stored range of the day is then deleted and
                            // the submitted ranges are added, which replaces the ranges rather
                            // than merging them. A day sent with null DayTimesAvailable ends up
                            // with no ranges.
                            await cx.Entry(currentDay).Collection(a => a.Times).LoadAsync();
                            var timesToRemove = currentDay.Times.ToList();
                            foreach (var timeRangeToRemove in timesToRemove)
                            {
                                cx.ProductTimePeriodsTimes.Remove(timeRangeToRemove);
                            }

                            if (day.DayTimesAvailable != null)
                            {
                                foreach (var timeRange in day.DayTimesAvailable)
                                {
                                    currentDay.Times.Add(new ProductTimePeriodDayTime
                                    {
                                        StartSecond = timeRange.StartSecond,
                                        EndSecond = timeRange.EndSecond
                                    });
                                }
                            }
                        }
                    }
                }

                // One save writes the period, the day removals and inserts, and the time-range
                // changes together.
                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }

        /// <summary>
        /// Images is loaded eagerly by Include. The returned Select is lazy and runs when the
        /// caller enumerates it, over the images already in memory.
        /// </summary>
        public async Task<IEnumerable<ProductImageModel>> GetProductImagesAsync(
            int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // A missing product throws. A product that has no images returns an empty
                // sequence.
                var entity = await cx.Products.Include(a => a.Images).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(ProductModel));

                var images = entity.Images.Select(a => new ProductImageModel()
                {
                    Id = a.Id,
                    ProductId = a.ProductId,
                    Image = a.Image
                });

                return images;
            }
        }

        /// <summary>
        /// Adding the image to the product's Images navigation sets its ProductId on save.
        /// </summary>
        public async Task<CreateResult> CreateProductImageAsync(int id,
            ProductImageModelCreate productImage)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.Products.Where(a => a.Id == id).FirstOrDefaultAsync();
                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(ProductModel));

                var imageEntity = new ProductImage()
                {
                    Image = productImage.Image
                };
                entity.Images.Add(imageEntity);
                await cx.SaveChangesAsync();

                // imageEntity.Id is read only after SaveChangesAsync, when EF Core has filled in
                // the generated key.
                return new CreateResult
                {
                    Id = imageEntity.Id
                };
            }
        }

        /// <summary>
        /// Can move an image to a different product by changing ProductId.
        /// </summary>
        public async Task<UpdateResult> UpdateProductImageAsync(ProductImageModelUpdate productImage)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.ProductImages.Where(a => a.Id == productImage.Id).FirstOrDefaultAsync();

                if (entity == null)
                    throw new EntityNotFoundException(productImage.Id, typeof(ProductImageModel));

                // The target product is looked up only when ProductId differs from the stored one.
                // Keeping the same product skips that query.
                if (entity.ProductId != productImage.ProductId)
                {
                    var entity2 = await cx.Products.Where(a => a.Id == productImage.ProductId).FirstOrDefaultAsync();

                    if (entity2 == null)
                        throw new EntityNotFoundException(productImage.ProductId, typeof(ProductModel));
                }

                entity.ProductId = productImage.ProductId;
                entity.Image = productImage.Image;

                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }

        /// <summary>
        /// The image must belong to the given product. For example, asking for image 7 under
        /// product 3 when image 7 belongs to product 4 gives not-found, reported with the product
        /// id 3.
        /// </summary>
        public async Task<DeleteResult> DeleteProductImageAsync(int id, int productImageId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var query = cx.ProductImages.Where(a => a.ProductId == id && a.Id == productImageId);
                var entity = await query.FirstOrDefaultAsync();

                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(ProductImageModel));

                cx.ProductImages.Remove(entity);
                await cx.SaveChangesAsync();

                return new DeleteResult();
            }
        }

        /// <summary>
        /// Bundles are rejected even though this method only reads, so callers get ProductException
        /// rather than an empty list for a bundle.
        /// </summary>
        public async Task<IEnumerable<ProductUserPriceModel>> GetProductUserPricesAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.Products.Include(a => a.UserGroupPrices).Where(a => a.Id == id)
                    .FirstOrDefaultAsync();

                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(ProductModel));

                // Checked after Include, so a bundle still costs the price query before being
                // refused.
                if (entity is ProductBundle)
                {
                    throw new ProductException(ProductExceptionErrorCode.CannotModifyThisProduct);
                }

                var userPrices = entity.UserGroupPrices.Select(a => new ProductUserPriceModel()
                {
                    Id = a.Id,
                    ProductId = a.ProductId,
                    UserGroupId = a.UserGroupId,
                    Price = a.Price
                });
                return userPrices;
            }
        }

        /// <summary>
        /// Adds a user-group price to a non-bundle product. ProductId is set explicitly and the row
        /// is also attached through the UserGroupPrices navigation. IsEnabled is copied from the
        /// request.
        /// </summary>
        public async Task<CreateResult> CreateProductUserPriceAsync(int id, ProductUserPriceModelCreate productUserPrice)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.Products.Where(a => a.Id == id).FirstOrDefaultAsync();
                
                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(ProductModel));

                if (entity is ProductBundle)
                {
                    throw new ProductException(ProductExceptionErrorCode.CannotModifyThisProduct);
                }

                var userPriceEntity = new ProductUserPrice
                {
                    ProductId = id,
                    UserGroupId = productUserPrice.UserGroupId,
                    Price = productUserPrice.Price,
                    IsEnabled = productUserPrice.IsEnabled
                };

                entity.UserGroupPrices.Add(userPriceEntity);

                await cx.SaveChangesAsync();

                // The key is read after the save that generated it.
                return new CreateResult
                {
                    Id = userPriceEntity.Id
                };
            }
        }

        /// <summary>
        /// Deletion is scoped to the product. A price id that belongs to another product throws
        /// not-found, reported with the product id.
        /// </summary>
        public async Task<DeleteResult> DeleteProductUserPriceAsync(
            int id, int userPriceId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var query = cx.ProductUserPrices.Where(a => a.ProductId == id && a.Id == userPriceId);
                var entity = await query.FirstOrDefaultAsync();

                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(ProductUserPriceModel));

                cx.ProductUserPrices.Remove(entity);
                
                await cx.SaveChangesAsync();

                return new DeleteResult();
            }
        }

        /// <summary>
        /// The bundled item must belong to bundle id. A mismatch throws not-found with the bundle
        /// id, not bundledProductId.
        /// </summary>
        public async Task<IEnumerable<ProductBundledUserPriceModel>> GetBundledProductUserPricesAsync(int id, int bundledProductId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var query = cx.BundleProducts.Include(a => a.UserPrices)
                    .Where(a => a.ProductBundleId == id && a.Id == bundledProductId);
                var entity = await query.FirstOrDefaultAsync();

                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(ProductBundledModel));

                var userPrices = entity.UserPrices.Select(a => new ProductBundledUserPriceModel
                {
                    Id = a.Id,
                    BundledProductId = a.BundleProductId,
                    UserGroupId = a.UserGroupId,
                    Price = a.Price
                });
                return userPrices;
            }
        }

        /// <summary>
        /// Checks run in this order: the product exists, it is a bundle, the bundled item belongs
        /// to that bundle, the user group exists, and the group has no price on that item yet. This
        /// keeps at most one price per user group per bundled item.
        /// </summary>
        public async Task<CreateResult> CreateBundledProductUserPriceAsync(int id,
            int bundledProductId, ProductBundledUserPriceModelCreate productBundleUserPrice)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var productEntity = await cx.Products.Where(a => a.Id == id).FirstOrDefaultAsync();
                if (productEntity == null)
                    throw new EntityNotFoundException(id, typeof(ProductModel));

                // The pattern variable bundle is not used further. Only the type test matters
                // here.
                if(productEntity is ProductBundle bundle)
                {
                    // UserPrices is included so the duplicate check below can run in memory
                    // without another query.
                    var bundledProduct = await cx.BundleProducts.Include(a => a.UserPrices)
                        .Where(a => a.ProductBundleId == id && a.Id == bundledProductId)
                        .FirstOrDefaultAsync();
                
                    if(bundledProduct == null)
                        throw new EntityNotFoundException(bundledProductId, typeof(ProductBundledModel));

                    var userGroupExists = await cx.UserGroups.Where(a => a.Id == productBundleUserPrice.UserGroupId)
                        .AnyAsync();
                    if(! userGroupExists)
                        throw new EntityNotFoundException(productBundleUserPrice.UserGroupId, typeof(UserGroupModel));

                    // A second price for the same group throws EntityAlreadyReferencedException,
                    // keyed by the group id and bundledProductId.
                    if (bundledProduct.UserPrices.Where(a => a.UserGroupId == productBundleUserPrice.UserGroupId)
                            .Count() > 0)
                    {
                        throw new EntityAlreadyReferencedException<UserGroupModel, ProductBundledModel>(
                            productBundleUserPrice.UserGroupId,
                            bundledProductId);
                    }
                
                    // BundleProductId is set directly, and the price is also added to the item's
                    // UserPrices. No IsEnabled value is set here.
                    var userPriceEntity = new BundleProductUserPrice();
                    userPriceEntity.BundleProductId = bundledProductId;
                    userPriceEntity.UserGroupId = productBundleUserPrice.UserGroupId;
                    userPriceEntity.Price = productBundleUserPrice.Price;
                    bundledProduct.UserPrices.Add(userPriceEntity);
                    await cx.SaveChangesAsync();
                    
                    return new CreateResult
                    {
                        Id = userPriceEntity.Id
                    };
                }

                // Reached only when the product exists but is not a bundle.
                throw new ProductException(ProductExceptionErrorCode.CannotModifyThisProduct);
            }
        }
    }
}
