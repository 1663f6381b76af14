/*
 * Turns the billing-profile and rate API models into entities, validates them, and provides the
 * create, read, update and delete operations for profiles and their rates. Each public method
 * opens its own context from GetDbNonProxyContext and disposes it when the method returns, so no
 * tracked state is shared between calls. Reads fetch profiles with their rates in one query, then
 * explicitly load each rate's steps, days and day times before BillingProfileEntityToDTO maps
 * them. Writes run validation before anything is added to the context, so a rejected model saves
 * nothing.
 */
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service
    {
        #region Convertors

        /// <summary>
        /// Builds a profile entity holding only Id and Name. Id is copied only when the model
        /// carries an int identifier, as update models do; otherwise it keeps its default.
        /// </summary>
        private static BillProfile BillingProfileDTOToEntity(IBillingProfileModel billingProfile)
        {
            var billingProfileEntity = new BillProfile();
            if (billingProfile is IModelIntIdentifier modelIntIdentifier)
            {
                billingProfileEntity.Id = modelIntIdentifier.Id;
            }
            billingProfileEntity.Name = billingProfile.Name;
            return billingProfileEntity;
        }

        /// <summary>
        /// Validates the rate model fully first and only then builds the BillRate entity with its
        /// steps, days and time windows. Every rule failure throws, so callers never get a partly
        /// valid entity.
        /// </summary>
        private static BillRate BillingProfileRateDTOToEntity(IBillingProfileRateModel billingProfileRate)
        {
            // 1800 seconds: each day-time boundary must fall on a half-hour mark.
            const int MINIMUM_STEP_DURATION = 30 * 60; // 30 Minutes in seconds

            if (billingProfileRate.Days is not null)
            {
                foreach (var day in billingProfileRate.Days)
                {
                    if (day.DayTimesApplicable is not null)
                    {
                        foreach (var dayTime in day.DayTimesApplicable)
                        {
                            // For example, StartSecond 3600 with EndSecond 5400 passes, but 3700
                            // fails here because 3700 % 1800 is 100.
                            if (dayTime.StartSecond % MINIMUM_STEP_DURATION != 0)
                            {
                                throw new InvalidPropertyException(nameof(BillingProfileRateModelDayTime.StartSecond), $"StartSecond must be multiple of {MINIMUM_STEP_DURATION}.");
                            }
                            if (dayTime.EndSecond % MINIMUM_STEP_DURATION != 0)
                            {
                                throw new InvalidPropertyException(nameof(BillingProfileRateModelDayTime.EndSecond), $"EndSecond must be multiple of {MINIMUM_STEP_DURATION}.");
                            }
                            // Equal bounds are rejected too, so every window spans at least one
                            // 1800-second step.
                            if (dayTime.StartSecond >= dayTime.EndSecond)
                            {
                                throw new InvalidPropertyException(nameof(BillingProfileRateModelDayTime.EndSecond), "StartSecond should be less than EndSecond.");
                            }
                        }
                    }
                }
            }
            if (billingProfileRate.IsStepBased)
            {
                // At most one ChangeRate step is allowed, because it marks the single point where
                // billing loops back.
                var repeated = billingProfileRate.RateSteps.Where(a => a.Action == BillingRateStepAction.ChangeRate);
                if (repeated.Count() > 1)
                {
                    throw new BillingProfileException(BillingProfileExceptionErrorCode.InvalidRateStep);
                }

                var loopStep = billingProfileRate.RateSteps.Where(a => a.Action == BillingRateStepAction.ChangeRate).FirstOrDefault();
                if (loopStep is not null)
                {
                    // No step may sit at a later minute than the ChangeRate step, so that step is
                    // always the last one. Given steps at minutes 0, 60 and 120 with ChangeRate at
                    // 120, adding a step at 150 is rejected.
                    if(billingProfileRate.RateSteps.Where(a=>a.Minute > loopStep.Minute).Count() > 0)
                    {
                        throw new BillingProfileException(BillingProfileExceptionErrorCode.InvalidRateStep);
                    }

                    // TargetMinute must lie from 1 to Minute - 1. With the ChangeRate step at
                    // minute 120, a target of 60 passes, while 0 or 120 throws.
                    if (loopStep.TargetMinute < 1 || loopStep.TargetMinute > loopStep.Minute - 1)
                    {
                        throw new BillingProfileException(BillingProfileExceptionErrorCode.InvalidRateStep);
                    }
                }

                foreach (var step in billingProfileRate.RateSteps)
                {
                    // Compares every step against the others to reject two steps that share a
                    // minute.
                    var foundSteps = billingProfileRate.RateSteps.Where(a => a != step && a.Minute == step.Minute);
                    if (foundSteps.Count() > 0)
                    {
                        throw new BillingProfileException(BillingProfileExceptionErrorCode.InvalidRateStep);
                    }
                }
            }



            var entity = new BillRate();
            entity.StartFee = billingProfileRate.StartFee;
            entity.MinimumFee = billingProfileRate.MinimumFee;
            entity.Rate = billingProfileRate.Rate;
            entity.ChargeEvery = billingProfileRate.ChargeEvery;
            entity.ChargeAfter = billingProfileRate.ChargeAfter;
            // Steps are copied only for step-based rates. A flat rate drops any steps it was sent.
            if (billingProfileRate.IsStepBased)
            {
                // OR-ing keeps any other option bits already present on Options.
                entity.Options |= BillRateOptionType.IsStepBased;

                foreach (var step in billingProfileRate.RateSteps)
                {
                    var billRateStep = new BillRateStep();
                    entity.BillRateSteps.Add(billRateStep);
                    billRateStep.Minute = step.Minute;
                    // The cast maps the API enum to the entity enum by underlying value, so both
                    // enums need matching numbers.
                    billRateStep.Action = (BillRateStepAction)step.Action;
                    billRateStep.Charge = step.Charge;
                    billRateStep.Rate = step.Rate;
                    billRateStep.TargetMinute = step.TargetMinute;
                }
            }

            // Days are copied whether or not the rate is step based. A null Days list simply adds
            // no day entries.
            if (billingProfileRate.Days is not null)
            {
                foreach (var day in billingProfileRate.Days)
                {
                    var dayEntity = new BillRatePeriodDay()
                    {
                        Day = day.Day,
                    };

                    if (day.DayTimesApplicable is not null)
                    {
                        foreach (var dayTime in day.DayTimesApplicable)
                        {
                            dayEntity.Times.Add(new BillRatePeriodDayTime()
                            {
                                StartSecond = dayTime.StartSecond,
                                EndSecond = dayTime.EndSecond
                            });
                        }
                    }
                    entity.Days.Add(dayEntity);
                }
            }

            return entity;
        }

        #endregion

        public async Task<PagedList<BillingProfileModel>> GetBillingProfilesAsync(BillingProfilesFilter filter)
        {
            // A null Expand list counts as no expansion, and the option name is matched
            // case-insensitively.
            bool includeRates = filter.Expand?.Any(a => a.Equals(EXPAND_OPTION_BILLING_PROFILE_RATES, StringComparison.OrdinalIgnoreCase)) ?? false;

            using var cx = GetDbNonProxyContext();

            // Only the rate rows are included here. Steps, days and times are loaded per rate
            // further down, and only for rates that will be mapped in full.
            var query = cx.BillProfiles
                .Include(a => a.BillRates)
                .AsQueryable();

            if (!string.IsNullOrEmpty(filter.BillingProfileName))
            {
                query = query.Where(a => a.Name.Contains(filter.BillingProfileName));
            }

            // Pages the filtered query by the filter's cursor settings. The returned cursors are
            // copied into the mapped list at the end.
            var result = await query.PaginateAsync<BillProfile, BillingProfileModel>(filter);

            var dtos = new List<BillingProfileModel>();
            foreach (var item in result.Data)
            {
                foreach (var billRate in item.BillRates)
                {
                    // The default rate's details are always loaded. The other rates' details are
                    // loaded only when rates are expanded.
                    if (billRate.IsDefault || includeRates)
                    {
                        // Explicit loading runs one query per collection, and day times need one
                        // more query per day.
                        await cx.Entry(billRate).Collection(a => a.BillRateSteps).LoadAsync();
                        await cx.Entry(billRate).Collection(a => a.Days).LoadAsync();
                        foreach (var day in billRate.Days)
                        {
                            await cx.Entry(day).Collection(a => a.Times).LoadAsync();
                        }
                    }
                }
                dtos.Add(BillingProfileEntityToDTO(item, includeRates));
            }

            var pagedList = new PagedList<BillingProfileModel>(dtos)
            {
                PrevCursor = result.PrevCursor,
                NextCursor = result.NextCursor
            };

            return pagedList;
        }

        public async Task<BillingProfileModel> GetBillingProfileByIdAsync(int id, ModelFilterOptions options)
        {
            // Uses the same expand rule as the list query, so a single profile and a page of
            // profiles load their rate details identically.
            bool includeRates = options.Expand?.Any(a => a.Equals(EXPAND_OPTION_BILLING_PROFILE_RATES, StringComparison.OrdinalIgnoreCase)) ?? false;

            using var cx = GetDbNonProxyContext();
            var entity = await cx.BillProfiles.Include(a => a.BillRates).Where(a => a.Id == id).FirstOrDefaultAsync();
            if (entity is null)
            {
                throw new EntityNotFoundException(id, typeof(BillingProfileModel));
            }
            foreach (var billRate in entity.BillRates)
            {
                if (billRate.IsDefault || includeRates)
                {
                    await cx.Entry(billRate).Collection(a => a.BillRateSteps).LoadAsync();

                    await cx.Entry(billRate).Collection(a => a.Days).LoadAsync();
                    foreach (var day in billRate.Days)
                    {
                        await cx.Entry(day).Collection(a => a.Times).LoadAsync();
                    }
                }
            }

            return BillingProfileEntityToDTO(entity, includeRates);
        }

        public async Task<CreateResult> CreateBillingProfileAsync(BillingProfileModelCreate item)
        {
            var entity = BillingProfileDTOToEntity(item);

            using var cx = GetDbNonProxyContext();
            // Rejects a new profile whose name is already taken, before the default rate is
            // converted or anything is added.
            var exists = await cx.BillProfiles.Where(a => a.Name == item.Name).AnyAsync();

            if (exists)
            {
                throw new NonUniqueEntityValueException(nameof(item.Name), item.Name, typeof(BillingProfileModelCreate));
            }

            // Validation of the default rate may throw here, and because nothing has been added to
            // the context yet, nothing is saved.
            var defaultRate = BillingProfileRateDTOToEntity(item.DefaultRate);
            defaultRate.IsDefault = true;

            entity.BillRates.Add(defaultRate);

            cx.BillProfiles.Add(entity);

            // The Id is read after saving, so any key the database generates is filled in.
            await cx.SaveChangesAsync();

            var result = new CreateResult()
            {
                Id = entity.Id
            };
            return result;
        }

        public async Task<UpdateResult> UpdateBillingProfileAsync(BillingProfileModelUpdate item)
        {
            var entity = BillingProfileDTOToEntity(item);

            using var cx = GetDbNonProxyContext();
            // The profile's own Id is excluded, so saving a profile under its current name is not
            // a conflict.
            var exists = await cx.BillProfiles.Where(a => a.Name == item.Name && a.Id != item.Id).AnyAsync();

            if (exists)
            {
                throw new NonUniqueEntityValueException(nameof(item.Name), item.Name, typeof(BillingProfileModelUpdate));
            }

            // Attaches the detached entity built from the model and marks it Modified, so the save
            // issues an update by Id without first loading the row.
            cx.Entry(entity).State = EntityState.Modified;

            // SingleOrDefaultAsync throws if the profile has more than one default rate. Days are
            // included here, but their times are not.
            var defaultRate = await cx.BillRates.Include(a => a.BillRateSteps).Include(a => a.Days).Where(a => a.BillProfileId == item.Id && a.IsDefault).SingleOrDefaultAsync();
            await UpdateBillingProfileRateEntityFromDTO(item.DefaultRate, defaultRate, cx);

            // One save commits both the profile update and the default-rate changes.
            await cx.SaveChangesAsync();

            return new UpdateResult();
        }

        public async Task<DeleteResult> DeleteBillingProfileAsync(int id)
        {
            using var cx = GetDbNonProxyContext();
            var entity = await cx.BillProfiles.Where(a => a.Id == id).FirstOrDefaultAsync();

            if (entity is null)
            {
                throw new EntityNotFoundException(id, typeof(BillingProfileModel));
            }

            cx.BillProfiles.Remove(entity);

            await cx.SaveChangesAsync();

            return new DeleteResult();
        }

        /// <summary>
        /// Loads every rate's steps, days and times whether or not it is the default, so mapping
        /// with includeRates set to true returns all rates.
        /// </summary>
        public async Task<IEnumerable<BillingProfileRateModel>> GetBillingProfileRatesAsync(int id)
        {
            using var cx = GetDbNonProxyContext();
            var entity = await cx.BillProfiles.Include(a => a.BillRates).Where(a => a.Id == id).FirstOrDefaultAsync();
            if (entity is null)
            {
                throw new EntityNotFoundException(id, typeof(BillingProfileModel));
            }

            foreach (var billRate in entity.BillRates)
            {
                await cx.Entry(billRate).Collection(a => a.BillRateSteps).LoadAsync();

                await cx.Entry(billRate).Collection(a => a.Days).LoadAsync();

                foreach (var day in billRate.Days)
                {
                    await cx.Entry(day).Collection(a => a.Times).LoadAsync();
                }
            }

            var dto = BillingProfileEntityToDTO(entity, true);
            return dto.Rates;
        }

        public async Task<CreateResult> CreateBillingProfileRateAsync(int id, BillingProfileRateModelCreate billingProfileRate)
        {
            // Converting first validates the model before the context opens, so an invalid rate
            // never touches the database.
            var rateEntity = BillingProfileRateDTOToEntity(billingProfileRate);

            using var cx = GetDbNonProxyContext();
            var entity = await cx.BillProfiles.Where(a => a.Id == id).FirstOrDefaultAsync();
            if (entity is null)
            {
                throw new EntityNotFoundException(id, typeof(BillingProfileModel));
            }
            // Adding to the tracked profile's collection links the new rate to that profile when
            // it is saved.
            entity.BillRates.Add(rateEntity);

            await cx.SaveChangesAsync();

            return new CreateResult()
            {
                Id = rateEntity.Id,
            };
        }

        public async Task<UpdateResult> UpdateBillingProfileRateAsync(BillingProfileRateModelUpdate billingProfileRate)
        {
            using var cx = GetDbNonProxyContext();
            // Finds the rate by its own Id only, not by profile. Steps and days are included so
            // the update helper can work on the existing children.
            var entity = await cx.BillRates
                .Include(a => a.BillRateSteps)
                .Include(a => a.Days)
                .Where(a => a.Id == billingProfileRate.Id).FirstOrDefaultAsync();

            if (entity is null)
            {
                throw new EntityNotFoundException(billingProfileRate.Id, typeof(BillingProfileRateModel));
            }
            await UpdateBillingProfileRateEntityFromDTO(billingProfileRate, entity, cx);

            await cx.SaveChangesAsync();

            return new UpdateResult();
        }

        public async Task<DeleteResult> DeleteBillingProfileRateAsync(int id, int rateId)
        {
            using var cx = GetDbNonProxyContext();
            // Matches on both profile Id and rate Id, so a rate that belongs to another profile is
            // reported as not found.
            var entity = await cx.BillRates.Where(a => a.BillProfileId == id && a.Id == rateId).FirstOrDefaultAsync();

            if (entity is null)
            {
                throw new EntityNotFoundException(id, typeof(BillingProfileRateModel));
            }

            cx.BillRates.Remove(entity);

            await cx.SaveChangesAsync();

            return new DeleteResult();
        }
    }
}
