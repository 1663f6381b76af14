/*
 * Edits the line items of product bundles and reads or writes product availability windows, each
 * method opening its own non-proxy context and disposing it before returning. Every method first
 * loads its target row and throws EntityNotFoundException if it is absent, then saves all changes
 * with a single SaveChangesAsync call. Purchase availability lives in a ProductPeriod row that
 * shares the product's id, with child day rows and child time rows per day. The update path checks
 * every submitted time window before touching the database, then brings the stored days in line
 * with the request. Usage availability is read the same way from the UsePeriod of a ProductTimes
 * row.
 */
using Serilog;
using Gizmo.DAL.Entities;
using Serilog.Formatting.Json;
using Gizmo.Server.Services.Repositories;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Security.Claims;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.Web.Api.Models;
using System.Data.SqlTypes;
using System.Collections.Concurrent;
using Gizmo.Server.Exceptions;
using System.Management;
using System.ComponentModel.Composition;
using Gizmo.Server.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.AspNetCore.Routing;
using Microsoft.OpenApi.Models;
using Microsoft.AspNetCore.Mvc.Authorization;
using Newtonsoft.Json.Serialization;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore;
using System.Net.WebSockets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.FileProviders;
using static System.Formats.Asn1.AsnWriter;
using System.Security;
using SharedLib;
using Microsoft.Extensions.Configuration.UserSecrets;
using MessagePack;
using System.Xml.Serialization;
using System.Linq;



namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        #region Update
        /// <summary>
        /// Finds the bundle line by its own Id. If the product is being swapped, it checks the new
        /// product against the rest of the bundle, then overwrites the product, quantity and price
        /// on the tracked entity.
        /// </summary>
        public async Task<UpdateResult> UpdateBundledProductAsync(ProductBundledModelUpdate bundledProduct)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.BundleProducts.Where(a => a.Id == bundledProduct.Id).FirstOrDefaultAsync();
                if (entity == null)
                {
                    throw new EntityNotFoundException(bundledProduct.Id, typeof(ProductBundledModel));
                }

                // The reference checks run only when the product actually changes. Changing just
                // the quantity or price of the same product skips them, so the line is never
                // rejected for matching itself.
                if (entity.ProductId != bundledProduct.ProductId)
                {
                    var bundle = await cx.ProductBundles.Include(a => a.BundledProducts).Where(a => a.Id == entity.ProductBundleId).FirstOrDefaultAsync();
                    // The line being edited still holds its old product id, so any match here is a
                    // different line in the same bundle that already uses the requested product.
                    if (bundle.BundledProducts.Where(a => a.ProductId == bundledProduct.ProductId).Count() > 0)
                    {
                        throw new EntityAlreadyReferencedException<ProductModel, ProductBundleModel>(bundledProduct.ProductId, entity.ProductBundleId);
                    }
                    var productBase = await cx.Products.Where(a => a.Id == bundledProduct.ProductId).FirstOrDefaultAsync();

                    if (productBase == null)
                    {
                        throw new EntityNotFoundException(bundledProduct.ProductId, typeof(ProductModel));
                    }
                    // A product that is itself a bundle is refused as a bundle line, so bundles
                    // cannot be nested.
                    if (productBase is ProductBundle)
                    {
                        throw new Gizmo.Server.Exceptions.ProductException(Gizmo.Server.Exceptions.ProductExceptionErrorCode.PRODUCT_CAN_NOT_BE_CHANGED);
                    }

                }


                entity.ProductId = bundledProduct.ProductId;
                entity.Quantity = bundledProduct.Quantity;
                // The model's UnitPrice is stored in the entity's Price column.
                entity.Price = bundledProduct.UnitPrice;
             
                await cx.SaveChangesAsync();
                return new UpdateResult();
            }
        }
        #endregion
        #region Delete
        /// <summary>
        /// Filters on both the bundle id and the line id. A line id that belongs to another bundle
        /// is reported as not found rather than being removed.
        /// </summary>
        public async Task<DeleteResult> DeleteBundledProductAsync(int id, int bundledProductId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.BundleProducts.Where(a => a.ProductBundleId == id && a.Id == bundledProductId).FirstOrDefaultAsync();
                if (entity == null)
                {
                    throw new EntityNotFoundException(bundledProductId, typeof(ProductBundledModel));
                }
                cx.BundleProducts.Remove(entity);
                await cx.SaveChangesAsync();
                return new DeleteResult();
            }
        }
        #endregion

        #region Purchase Availability

        /// <summary>
        /// The days are eagerly included, and each day's times are loaded one query per day. Date
        /// fields are filled only when the DateRange flag is set, and days only when TimeRange is
        /// set. A product with no period returns a model with default values.
        /// </summary>
        public async Task<ProductPurchaseAvailabilityModel> GetPurchaseAvailabilityAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.Products.Include(a => a.Period.Days).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (entity == null)
                {
                    throw new EntityNotFoundException(id, typeof(ProductModel));
                }


                var dto = new ProductPurchaseAvailabilityModel();
                if (entity.Period != null)
                {
                    if (entity.Period.Options.HasFlag(PeriodOptionType.DateRange))
                    {
                        dto.DateRange = true;
                        dto.StartDate = entity.Period.StartDate;
                        dto.EndDate = entity.Period.EndDate;
                    }
                    if (entity.Period.Options.HasFlag(PeriodOptionType.TimeRange))
                    {
                        dto.TimeRange = true;
                        if (entity.Period.Days != null)
                        {
                            var daysAvailable = new List<ProductModelAvailabilityDay>();
                            foreach (var day in entity.Period.Days)
                            {
                                ProductModelAvailabilityDay availabilityDay = new ProductModelAvailabilityDay();

                                availabilityDay.Day = day.Day;
                                await cx.Entry(day).Collection(a => a.Times).LoadAsync();
                                // Select is deferred, so this projection runs when the caller
                                // enumerates it. It reads the Times collection that was already
                                // loaded into memory, after this context is disposed.
                                availabilityDay.DayTimesAvailable = day.Times.Select(a => new ProductModelAvailabilityDayTime() { StartSecond = a.StartSecond, EndSecond = a.EndSecond });
                                daysAvailable.Add(availabilityDay);

                            }
                            dto.DaysAvailable = daysAvailable;
                        }
                    }
                }

                return dto;
            }
        }

        /// <summary>
        /// All submitted windows are validated before any database work, so a bad window throws
        /// without changing anything.
        /// </summary>
        public async Task<UpdateResult> UpdatePurchaseAvailabilityAsync(int id, ProductPurchaseAvailabilityModel productPurchaseAvailability)
        {
            // Windows must fall on a 1800-second grid (30 × 60). For example, StartSecond 3600
            // with EndSecond 5400 passes, but 4000 fails because 4000 % 1800 is 400.
            var intervalBySeconds = 30 * 60;
            if (productPurchaseAvailability.DaysAvailable != null)
            {
                foreach (var day in productPurchaseAvailability.DaysAvailable)
                {
                    if (day.DayTimesAvailable != null)
                    {
                        foreach (var time in day.DayTimesAvailable)
                        {
                            if (time.StartSecond % intervalBySeconds != 0)
                            {
                                throw new InvalidPropertyException("StartSecond", $"StartSecond must be multiple of {intervalBySeconds}.");
                            }
                            if (time.EndSecond % intervalBySeconds != 0)
                            {
                                throw new InvalidPropertyException("EndSecond", $"EndSecond must be multiple of {intervalBySeconds}.");
                            }
                            // Equal start and end values are rejected as well, so a window of zero
                            // length cannot be stored.
                            if (time.StartSecond >= time.EndSecond)
                            {
                                throw new InvalidPropertyException("EndSecond", $"StartSecond should be less than EndSecond.");
                            }
                        }
                    }

                }
            }
            using (var cx = GetDbNonProxyContext())
            {
                // The product must exist before a period can be created for it.
                var entity = await cx.Products.Where(a => a.Id == id).FirstOrDefaultAsync();
                if (entity == null)
                {
                    throw new EntityNotFoundException(id, typeof(ProductModel));
                }
                // The period row is looked up by the product id itself, because the period shares
                // its key with the product.
                var entityPeriod = await cx.ProductPeriods.Include(a => a.Days).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (entityPeriod == null)
                {
                    entityPeriod = new ProductPeriod();
                    entityPeriod.Id = id;
                    cx.ProductPeriods.Add(entityPeriod);
                }
                // The options are rebuilt from scratch on each call, so any flag the request
                // leaves false is cleared. The dates are stored whether or not DateRange is set.
                entityPeriod.Options =  PeriodOptionType.Nothing;
                if (productPurchaseAvailability.DateRange)
                {
                    entityPeriod.Options |= PeriodOptionType.DateRange;
                }
                entityPeriod.StartDate = productPurchaseAvailability.StartDate;
                entityPeriod.EndDate = productPurchaseAvailability.EndDate;
                if (productPurchaseAvailability.TimeRange)
                {
                    entityPeriod.Options |= PeriodOptionType.TimeRange;
                }


                // Stored days whose Day value is absent from the request are deleted. When
                // DaysAvailable is null, dateModel is always null, so every stored day is removed.
                // ToList takes a snapshot so removals do not disturb the enumeration.
                if (entityPeriod.Days != null)
                {
                    foreach (var day in entityPeriod.Days.ToList())
                    {
                        var dateModel = productPurchaseAvailability.DaysAvailable?.Where(a => a.Day == day.Day).FirstOrDefault();
                        if (dateModel == null)
                        {
                            cx.ProductPeriodDays.Remove(day);
                        }
                    }
                }

                if (productPurchaseAvailability.DaysAvailable != null)
                {
                    foreach (var day in productPurchaseAvailability.DaysAvailable)
                    {
                        // Requested days are matched to stored days by their Day value. A match
                        // updates the stored day, and no match creates a new one.
                        var currentDay = entityPeriod.Days?.Where(a => a.Day == day.Day).FirstOrDefault();

                        if (currentDay == null)
                        {
                            // A day not yet stored is built with its requested times and attached
                            // to the period, to be inserted on save.
                            currentDay = new ProductPeriodDay();
                            currentDay.Day = day.Day;

                            if (day.DayTimesAvailable != null)
                            {
                                foreach (var time in day.DayTimesAvailable)
                                {
                                    currentDay.Times.Add(new ProductPeriodDayTime() { StartSecond = time.StartSecond, EndSecond = time.EndSecond });
                                }
                            }
                            entityPeriod.Days.Add(currentDay);
                        }
                        else
                        {

                            // An existing day's times are loaded and all deleted, then recreated
                            // from the request. The stored times are replaced, not merged; a null
                            // times list leaves the day with no windows.
                            await cx.Entry(currentDay).Collection(a => a.Times).LoadAsync();

                            foreach (var time in currentDay.Times.ToList())
                            {
                                cx.ProductPeriodsTimes.Remove(time);
                            }

                            if (day.DayTimesAvailable != null)
                            {
                                foreach (var time in day.DayTimesAvailable)
                                {
                                    currentDay.Times.Add(new ProductPeriodDayTime() { StartSecond = time.StartSecond, EndSecond = time.EndSecond });
                                }
                            }




                        }







                    }
                }

                // One save commits the period options, the removed and added days, and the
                // replaced times together.
                await cx.SaveChangesAsync();

                return new UpdateResult();
            }


        }

        #endregion

        #region Usage Availability

        /// <summary>
        /// Looks up the ProductTimes row by id and reads its UsePeriod with the same flag rules as
        /// purchase availability. A missing row is still reported with the ProductModel type.
        /// </summary>
        public async Task<ProductTimeUsageAvailabilityModel> GetUsageAvailabilityAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.ProductTimes.Include(a=>a.UsePeriod.Days).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (entity == null)
                {
                    throw new EntityNotFoundException(id, typeof(ProductModel));
                }


                var dto = new ProductTimeUsageAvailabilityModel();
                if (entity.UsePeriod != null)
                {
                    if (entity.UsePeriod.Options.HasFlag(PeriodOptionType.DateRange))
                    {
                        dto.DateRange = true;
                        // GetValueOrDefault turns a null stored date into the default DateTime
                        // value instead of leaving it null.
                        dto.StartDate = entity.UsePeriod.StartDate.GetValueOrDefault();
                        dto.EndDate = entity.UsePeriod.EndDate.GetValueOrDefault();
                    }
                    if (entity.UsePeriod.Options.HasFlag(PeriodOptionType.TimeRange))
                    {
                        dto.TimeRange = true;
                        if (entity.UsePeriod.Days != null)
                        {
                            var daysAvailable = new List<ProductModelAvailabilityDay>();
                            foreach (var day in entity.UsePeriod.Days)
                            {
                                ProductModelAvailabilityDay availabilityDay = new ProductModelAvailabilityDay();

                                availabilityDay.Day = day.Day;
                                // As in the purchase read, each day's times are loaded with a
                                // separate query, and the projection is deferred until the caller
                                // enumerates it.
                                await cx.Entry(day).Collection(a => a.Times).LoadAsync();
                                availabilityDay.DayTimesAvailable = day.Times.Select(a => new ProductModelAvailabilityDayTime() { StartSecond = a.StartSecond, EndSecond = a.EndSecond });
                                daysAvailable.Add(availabilityDay);

                            }
                            dto.DaysAvailable = daysAvailable;
                        }
                    }
                }

                return dto;
            }
        }
        #endregion
    }
}
