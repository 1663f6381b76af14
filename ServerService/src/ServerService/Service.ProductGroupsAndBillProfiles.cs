/*
 * Stores products, product groups and bill profiles for the Service class through Entity Framework
 * Core. Each method opens its own short-lived context, so the entities passed in arrive detached.
 * They are attached by setting each EntityState directly rather than by loading stored rows and
 * copying values onto them. ProductUpdate is the involved path: it reconciles time-product usage
 * periods, bundle members, sale periods, link rows and the single product image against what is
 * stored, then commits everything with one SaveChanges. The other methods are short lookups,
 * inserts, updates and deletes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.SignalR;

namespace ServerService;

public partial class Service
{
    /// <summary>
    /// Writes back a detached product graph. A child row counts as new when its Id is 0 and as
    /// existing otherwise. Each incoming period day is matched to a stored day by product Id and
    /// Day, and the times of a matched day are replaced wholesale rather than compared one by one.
    /// </summary>
    public void ProductUpdate(ProductBase entity)
    {
        ThrowIfEntityNull(entity);
        using var context = GetDbNonProxyContext();

        //Update period stuff
        if (entity is ProductTime productTime)
        {
            var existingTimePeriod = context.ProductTimePeriods.Find(entity.Id);
            // The time period is keyed by the product's Id, so Find(entity.Id) shows whether one
            // exists. If none exists, the incoming period is inserted; if one exists, the stored
            // row is marked Modified and the incoming object Unchanged.
            EntityState periodState = EntityState.Added;

            //Product already exists
            if (existingTimePeriod != null)
            {
                context.Entry(existingTimePeriod).State = EntityState.Modified;
                periodState = EntityState.Unchanged;
            }

            foreach (var periodDay in productTime.UsePeriod.Days)
            {
                // Get days
                var currentDay = context.ProductTimePeriodDays.Where(x => x.ProductTimePeriodId == entity.Id && x.Day == periodDay.Day).SingleOrDefault();

                if (currentDay == null)
                {
                    context.Entry(periodDay).State = EntityState.Added;
                }
                else
                {
                    // The stored times of a matched day are deleted and the incoming ones
                    // inserted, so the day ends up with exactly the time ranges that were sent.
                    foreach(var time in context.ProductTimePeriodsTimes.Where(x => x.PeriodDayId == currentDay.Id))
                    {
                        context.ProductTimePeriodsTimes.Remove(time);
                    }

                    context.Entry(currentDay).State = EntityState.Modified;
                    // Copying the stored Id lets the incoming day stand in for the stored row, so
                    // its new times reference the right day.
                    periodDay.Id = currentDay.Id;

                    foreach (var time in periodDay.Times)
                    {
                        time.Day = periodDay;
                        context.Entry(time).State = EntityState.Added;
                    }
                    context.Entry(periodDay).State = EntityState.Unchanged;

                }
            }
            context.Entry(productTime.UsePeriod).State = periodState;

            foreach(var item in productTime.DisallowedHostsGroup)
            {
                // An Id of 0 means insert. Any other Id attaches the link as Unchanged, so changes
                // to the columns of an existing link are not saved.
                context.Entry(item).State = item.Id == 0 ? EntityState.Added : EntityState.Unchanged;
            }
        }

        if(entity is ProductBundle productBundle)
        {
            // Stored members whose Ids are missing from the incoming list are deleted. For
            // example, stored Ids {4,5,6} against incoming Ids {4,6} plus one new member with Id
            // 0: 5 is removed and the new member is inserted.
            var inDataBase = context.BundleProducts.Where(x => x.ProductBundleId == productBundle.Id).Select(x => x.Id).ToList();
            // This is a deferred LINQ query over the incoming list, so each Contains call below
            // enumerates it again.
            var inMemory = productBundle.BundledProducts.Where(x => x.Id != 0).Select(x => x.Id);

            foreach (var item in productBundle.BundledProducts)
            {
                foreach(var user in item.UserPrices)
                {
                    context.Entry(user).State = user.Id == 0 ? EntityState.Added : EntityState.Unchanged;
                }
                context.Entry(item).State = item.Id == 0 ? EntityState.Added : EntityState.Unchanged;
            }

            foreach (var item in inDataBase)
            {
                if (!inMemory.Contains(item))
                {
                    context.BundleProducts.Remove(context.BundleProducts.Find(item));
                }
            }
        }

        var state = EntityState.Added;
        // The same Find-by-product-Id reconciliation as the time period above, here applied to the
        // Period that every product carries.
        var existingPeriod = context.ProductPeriods.Find(entity.Id);
        //Product already exists
        if (existingPeriod != null)
        {
            state = EntityState.Unchanged;
            context.Entry(existingPeriod).State = EntityState.Modified;
        }

        foreach (var periodDay in entity.Period.Days)
        {
            // Get days
            var currentDay = context.ProductPeriodDays.Where(x => x.ProductPeriodId == entity.Id && x.Day == periodDay.Day).SingleOrDefault();

            if (currentDay == null)
            {
                context.Entry(periodDay).State = EntityState.Added;
            }
            else
            {
                foreach (var time in context.ProductPeriodsTimes.Where(x => x.PeriodDayId == currentDay.Id))
                {
                    context.ProductPeriodsTimes.Remove(time);
                }

                context.Entry(currentDay).State = EntityState.Modified;
                periodDay.Id = currentDay.Id;

                foreach (var time in periodDay.Times)
                {
                    time.Day = periodDay;
                    context.Entry(time).State = EntityState.Added;
                }
                context.Entry(periodDay).State = EntityState.Unchanged;

            }
        }

        context.Entry(entity.Period).State = state;

        foreach (var item in entity.Taxes)
        {
            context.Entry(item).State = item.Id == 0 ? EntityState.Added : EntityState.Unchanged;
        }

        foreach (var item in entity.DisallowedUserGroups)
        {
            context.Entry(item).State = item.Id == 0 ? EntityState.Added : EntityState.Unchanged;
        }

        foreach (var item in entity.HiddenHostGroups)
        {
            context.Entry(item).State = item.Id == 0 ? EntityState.Added : EntityState.Unchanged;
        }

        foreach (var item in entity.UserGroupPrices)
        {
            context.Entry(item).State = item.Id == 0 ? EntityState.Added : EntityState.Unchanged;
        }

        // Only the first incoming image's data is used, and the Images collection is then emptied,
        // so those incoming image objects are not themselves attached.
        var image = entity.Images.Select(image => image.Image).FirstOrDefault();

        entity.Images.Clear();

        // With image data, the product's stored image row is created, or overwritten with only its
        // Image column marked modified. With none, every stored image row of the product is
        // deleted.
        if(image != null)
        {
            var imageObj = context.ProductImages.Where(image => image.ProductId == entity.Id).FirstOrDefault();
            if(imageObj == null)
            {
                imageObj = new ProductImage()
                {
                    ProductId = entity.Id,
                    Image = image
                };

                context.ProductImages.Add(imageObj);
            }
            else
            {
                imageObj.Image = image;
                context.Entry(imageObj).Property(ex => ex.Image).IsModified = true;
            }
        }
        else
        {
            context.ProductImages.RemoveRange(context.ProductImages.Where(image => image.ProductId == entity.Id));
        }

        // Marking the product Modified writes all of its mapped columns. SaveChanges then commits
        // every queued insert, update and delete together.
        context.Entry(entity).State = EntityState.Modified;

        context.SaveChanges();
    }

    /// <summary>
    /// Returns true when one of the product's DisallowedUserGroups links has the requested
    /// UserGroupId.
    /// </summary>
    public bool ProductUserDisallowedGet(int userGroupId, int productId)
    {
        using var context = GetDbContext();
        var userGroup = context.DemandFind<UserGroup>(userGroupId);
        var product = context.DemandFind<ProductBase>(productId);

        return product.DisallowedUserGroups.Any(x => x.UserGroupId == userGroupId);
    }

    /// <summary>
    /// Returns true when one of the time product's DisallowedHostsGroup links has the requested
    /// HostGroupId.
    /// </summary>
    public bool ProductHostDisallowedGet(int hostGroupId, int productTimeId)
    {
        using var context = GetDbContext();
        var hostGroup = context.DemandFind<HostGroup>(hostGroupId);
        var productTime = context.DemandFind<ProductTime>(productTimeId);

        return productTime.DisallowedHostsGroup.Any(x => x.HostGroupId == hostGroupId);
    }

    /// <summary>
    /// Each key is a ProductTime id and each value its new UseOrder. Only that one column is marked
    /// modified, so the product's other columns are left as stored. An empty dictionary changes
    /// nothing.
    /// </summary>
    public void ProductPrioritySet(Dictionary<int, int> priorities)
    {
        if (priorities == null)
        {
            throw new ArgumentNullException(nameof(priorities));
        }

        using var context = GetDbNonProxyContext();
        context.IsEventsCached = true;
        foreach (var kvp in priorities)
        {
            var product = context.DemandFind<ProductTime>(kvp.Key);
            product.UseOrder = kvp.Value;
            context.Entry(product).Property(x => x.UseOrder).IsModified = true;
        }

        context.ClearEventCache();
        context.SaveChanges();
    }

    #region ProductGroupsService

    public IEnumerable<ProductGroup> ProductGroupGet()
    {
        using var context = GetDbNonProxyContext();
        // AsNoTracking returns detached groups, and ToList materializes them before the context is
        // disposed.
        return context.ProductGroups.AsNoTracking().ToList();
    }

    public void ProductGroupAdd(ProductGroup entity)
    {
        ThrowIfEntityNull(entity);

        using var context = GetDbNonProxyContext();
        context.Entry(entity).State = EntityState.Added;

        context.SaveChanges();
    }

    public void ProductGroupUpdate(ProductGroup entity)
    {
        ThrowIfEntityNull(entity);

        using var context = GetDbNonProxyContext();
        // Modified writes every mapped column from the incoming group, so any field the caller
        // left unset overwrites the stored value.
        context.Entry(entity).State = EntityState.Modified;

        context.SaveChanges();
    }

    public void ProductGroupRemove(int entityId)
    {
        using var context = GetDbNonProxyContext();
        var group = context.DemandFind<ProductGroup>(entityId);
        context.ProductGroups.Remove(group);

        context.SaveChanges();
    }

    #endregion ProductGroupsService

    #region TariffPlanService

    public IEnumerable<BillProfile> BillProfileGet()
    {
        // Before the main query, the rate-period day and time tables are read whole into this
        // context. Relationship fix-up then attaches those times to the days included below
        // without a further Include.
        using var context = GetDbNonProxyContext();
        //Includes loads
        context.BillRatePeriodDays.ToList();
        context.BillRatePeriodTimes.ToList();

        // Include(x => x.BillRates) is repeated for each ThenInclude chain, so every profile comes
        // back with its rates, and each rate with its Days and BillRateSteps.
        return context.BillProfiles.Include(x => x.BillRates).Include(x => x.BillRates).ThenInclude(rate => rate.Days).Include(x => x.BillRates).ThenInclude(rate => rate.BillRateSteps).ToList();
    }

    public void BillProfileAdd(BillProfile entity)
    {
        ThrowIfEntityNull(entity);

        using var context = GetDbNonProxyContext();
        // Add, unlike the Entry(...).State assignments used elsewhere, walks the whole graph, so
        // any rates attached to the new profile are inserted as well.
        context.BillProfiles.Add(entity);

        context.SaveChanges();
    }

    #endregion TariffPlanService
}
