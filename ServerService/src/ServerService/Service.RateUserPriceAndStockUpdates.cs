/*
 * Validates an incoming billing rate model and copies it onto a BillRate entity through the
 * caller's context. That includes its steps and its day and time windows. It also creates or
 * updates a per-user price for a product, and records a stock transaction for a product.
 * UpdateRate only stages changes on the context it is given and never saves them, so the caller
 * must call SaveChanges. The other two methods open their own non-proxy context.
 * UpdateProductUserPrice saves its own changes, and UpdateStockTransaction hands its context to
 * StockTransaction.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using Microsoft.Extensions.Hosting;
using SharedLib;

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
        IClientEventMessageProcessorService,
        IDatabaseLogService,
        IDatabaseTransactionsService
    {
        /// <summary>
        /// All validation runs before the entity is touched, so an invalid model throws and leaves
        /// the entity and context unchanged. Steps and days are then matched to existing rows by
        /// minute and by day, and are updated, added or removed to mirror the model.
        /// </summary>
        public async Task UpdateRate(IBillingProfileRateModel billingProfileRateDto, BillRate entity, DefaultDbContext cx)
        {
            // Time window bounds must fall on 1800-second boundaries. For example, 5400 passes,
            // while 4000 fails because 4000 % 1800 = 400.
            const int secondInterval = 1800;

            // A step-based rate needs a step list. The step copy loop below iterates RateSteps
            // without a null check whenever IsStepBased is true.
            if (billingProfileRateDto.IsStepBased == true && billingProfileRateDto.RateSteps == null)
                throw new InvalidPropertyException(nameof(IBillingProfileRateModel.RateSteps), $"Field {nameof(IBillingProfileRateModel.RateSteps)} is required.");

            if (billingProfileRateDto.Days != null)
                foreach (var day in billingProfileRateDto.Days)
                {
                    if (day.DayTimesApplicable != null)
                        foreach (var time in day.DayTimesApplicable)
                        {
                            if (time.StartSecond % secondInterval != 0)
                                throw new InvalidPropertyException(nameof(time.StartSecond), $"{nameof(time.StartSecond)} must be multiple of {secondInterval}.");

                            if (time.EndSecond % secondInterval != 0)
                                throw new InvalidPropertyException(nameof(time.EndSecond), $"{nameof(time.EndSecond)} must be multiple of {secondInterval}.");

                            // Equal bounds are rejected too, so together with the 1800 rule every
                            // window spans at least 1800 seconds.
                            if (time.StartSecond >= time.EndSecond)
                                throw new InvalidPropertyException(nameof(time.EndSecond), $"{nameof(time.StartSecond)} should be less than {nameof(time.EndSecond)}.");
                        }
                }

            if (billingProfileRateDto.RateSteps != null)
            {
                // A rate may contain at most one Extend step.
                if (billingProfileRateDto.RateSteps.Where(a => a.Action == BillingRateStepAction.Extend).Count() > 1)
                    throw new BillingProfileException(BillingProfileExceptionErrorCode.ExtensionStepMoreThanOneException);

                var loopStep = billingProfileRateDto.RateSteps.Where(a => a.Action == BillingRateStepAction.Extend).FirstOrDefault();
                if (loopStep != null)
                {
                    // The Extend step must have the highest minute, so no step may come after it.
                    if (billingProfileRateDto.RateSteps.Where(a => a.Minute > loopStep.Minute).Count() > 0)
                        throw new BillingProfileException(BillingProfileExceptionErrorCode.InvalidStep);

                    // The Extend target must lie between 1 and the step's minute minus one. For an
                    // Extend step at minute 60, TargetMinute 1 to 59 passes, while 0 or 60 fails.
                    if (loopStep.TargetMinute < 1 || loopStep.TargetMinute > loopStep.Minute - 1)
                        throw new BillingProfileException(BillingProfileExceptionErrorCode.InvalidStep);
                }

                foreach (var step in billingProfileRateDto.RateSteps)
                {
                    // Duplicate minutes are rejected because the minute is the key used below to
                    // pair incoming steps with stored steps.
                    if (billingProfileRateDto.RateSteps.Where(a => a != step && a.Minute == step.Minute).Count() > 0)
                        throw new BillingProfileException(BillingProfileExceptionErrorCode.InvalidStep);
                }
            }

            entity.StartFee = billingProfileRateDto.StartFee;
            entity.MinimumFee = billingProfileRateDto.MinimumFee;
            entity.Rate = billingProfileRateDto.Rate;
            entity.ChargeEvery = billingProfileRateDto.ChargeEvery;
            entity.ChargeAfter = billingProfileRateDto.ChargeAfter;

            if (billingProfileRateDto.IsStepBased == true)
            {
                entity.Options |= BillRateOptionType.IsStepBased;
                // Stored steps whose minute is absent from the model are removed. ToList takes a
                // snapshot so the loop is not walking the collection it is changing.
                foreach (var step in entity.BillRateSteps.ToList())
                {
                    if (billingProfileRateDto.RateSteps?.FirstOrDefault(a => a.Minute == step.Minute) == null)
                        cx.BillRateSteps.Remove(step);
                }
            }

            if (billingProfileRateDto.IsStepBased == true)
                foreach (var step in billingProfileRateDto.RateSteps)
                {
                    // A step with a matching minute is updated in place. Otherwise a new step is
                    // created and added to the rate's collection.
                    var entityStep = entity.BillRateSteps?.FirstOrDefault(a => a.Minute == step.Minute);
                    if (entityStep == null)
                    {
                        entityStep = new BillRateStep();
                        entity.BillRateSteps.Add(entityStep);
                    }
                    entityStep.Minute = step.Minute;
                    // The API action value is cast onto the entity's step action enum.
                    entityStep.Action = (BillRateStepAction)step.Action;
                    entityStep.Charge = step.Charge;
                    entityStep.Rate = step.Rate;
                    entityStep.TargetMinute = step.TargetMinute;
                }

            //remove not existing days
            if (entity.Days != null)
                foreach (var day in entity.Days.ToList())
                {
                    // A stored day is removed when the model has no entry for it. If the model's
                    // Days is null, every stored day is removed.
                    if (billingProfileRateDto.Days?.FirstOrDefault(a => a.Day == day.Day) == null)
                        cx.BillRatePeriodDays.Remove(day);
                }

            //update
            if (billingProfileRateDto.Days != null)
            {
                foreach (var item in billingProfileRateDto.Days)
                {
                    // Days are paired by their Day value. New days get their time windows copied
                    // directly.
                    var day = entity.Days?.FirstOrDefault(a => a.Day == item.Day);
                    if (day == null)
                    {
                        day = new BillRatePeriodDay();
                        day.Day = item.Day;
                        if (item.DayTimesApplicable != null)
                        {
                            foreach (var time in item.DayTimesApplicable)
                                day.Times.Add(new BillRatePeriodDayTime { StartSecond = time.StartSecond, EndSecond = time.EndSecond });
                        }
                        entity.Days.Add(day);
                    }
                    else
                    {
                        // For an existing day, the Times collection is loaded explicitly so every
                        // stored window can be deleted. The model's windows are then added, which
                        // replaces the whole set rather than merging it.
                        await cx.Entry<BillRatePeriodDay>(day).Collection(a => a.Times).LoadAsync();
                        foreach (var time in day.Times.ToList())
                            cx.BillRatePeriodTimes.Remove(time);
                        if (item.DayTimesApplicable != null)
                        {
                            foreach (var time in item.DayTimesApplicable)
                                day.Times.Add(new BillRatePeriodDayTime { StartSecond = time.StartSecond, EndSecond = time.EndSecond });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Upserts the price keyed by the product and user pair. It first checks that both the
        /// product and the user exist, and throws EntityNotFoundException if either is missing.
        /// </summary>
        public async Task<UpdateResult> UpdateProductUserPrice(ProductUserPriceModelUpdate productUserPrice)
        {
            if (productUserPrice == null)
                throw new ArgumentNullException(nameof(productUserPrice));

            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // The price row is looked up before the existence checks. It is only used after
                // both checks pass.
                var entityProductUserPrice = await cx.ProductUserPrices.FirstOrDefaultAsync(a => a.ProductId == productUserPrice.ProductId && a.UserId == productUserPrice.UserId);
                var productEntity = await cx.Products.FirstOrDefaultAsync(a => a.Id == productUserPrice.ProductId);
                if (productEntity == null)
                    throw new EntityNotFoundException(productUserPrice.ProductId, typeof(Product));
                bool userExists = await cx.Users.AnyAsync(a => a.Id == productUserPrice.UserId);
                if (!userExists)
                    throw new EntityNotFoundException(productUserPrice.UserId, typeof(UserModel));

                // If no price exists yet for this product and user pair, a new row is added with
                // both keys set.
                if (entityProductUserPrice == null)
                {
                    entityProductUserPrice = new Gizmo.DAL.Entities.ProductUserPrice();
                    entityProductUserPrice.ProductId = productUserPrice.ProductId;
                    entityProductUserPrice.UserId = productUserPrice.UserId;
                    cx.ProductUserPrices.Add(entityProductUserPrice);
                }
                entityProductUserPrice.Price = productUserPrice.Price;

                // Saving comes before reading Id, so a newly inserted row reports its generated
                // key in the result.
                await cx.SaveChangesAsync();

                UpdateResult result = new UpdateResult();
                result.Id = entityProductUserPrice.Id;
                return result;
            }
        }

        /// <summary>
        /// Manual and Sale transaction types are rejected with the same error code. Every other
        /// type goes on to the product check.
        /// </summary>
        public async Task<UpdateResult> UpdateStockTransaction(StockTransactionCreateModel productStockModelUpdate)
        {
            if (productStockModelUpdate.Type == StockTransactionType.Manual)
                throw new StockException(StockExceptionErrorCodes.Error2);
            if (productStockModelUpdate.Type == StockTransactionType.Sale)
                throw new StockException(StockExceptionErrorCodes.Error2);

            using (var cx = GetDbNonProxyContext())
            {
                // The product must exist before any stock change is attempted.
                var product = await cx.Products.FirstOrDefaultAsync(a => a.Id == productStockModelUpdate.ProductId);
                if (product == null)
                    throw new EntityNotFoundException(productStockModelUpdate.ProductId, typeof(ProductModel));

                // The product id, amount and type are passed to StockTransaction together with
                // this method's own context.
                this.StockTransaction(productStockModelUpdate.ProductId, productStockModelUpdate.Amount, productStockModelUpdate.Type, cx, true);

                // The returned UpdateResult is left with its Id unset.
                var result = new UpdateResult();
                return result;
            }
        }
    }
}
