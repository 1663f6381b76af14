/*
 * Reads and changes product settings held in the database: per-user-group prices of bundled
 * products, per-user-group disallow entries of products, and per-host-group disallow entries of
 * time products. Each method opens its own non-proxy context and loads the target row or its
 * owning product, with the related collection where a check needs it. It then checks that the
 * owner and any referenced group exist and that a group is not linked twice to the same owner. The
 * methods that change data call SaveChangesAsync once, after every check has passed, so a rejected
 * call writes nothing.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Gizmo.Server.Exceptions;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService;

public partial class Service : IApplicationExecutablesRepository, IProductsRepository
{
    /// <summary>
    /// The price row is found by its Id alone. The bundle and group checks run only when one of
    /// those two keys changes, so a request that changes only the price goes straight to the
    /// assignment below.
    /// </summary>
    public async Task<UpdateResult> UpdateBundledProductUserPriceAsync(ProductBundledUserPriceModelUpdate productBundleUserPrice)
    {
        using var cx = GetDbNonProxyContext();

        var entity = await cx.BunledProductUserPrices
            .FirstOrDefaultAsync(a => a.Id == productBundleUserPrice.Id);

        if (entity is null)
        {
            throw new EntityNotFoundException(productBundleUserPrice.Id, typeof(ProductBundledUserPriceModel));
        }

        // For example, take a row with bundle 5 and group 2, and a request for bundle 5 and group
        // 3. Bundle 5 is loaded with its prices so the code can look for an existing group 3
        // price.
        if (entity.BundleProductId != productBundleUserPrice.BundledProductId ||
            entity.UserGroupId != productBundleUserPrice.UserGroupId)
        {
            // UserPrices is included so that the duplicate check below runs against the loaded
            // collection.
            var bundledProduct = await cx.BundleProducts.Include(a => a.UserPrices).FirstOrDefaultAsync(a => a.Id == productBundleUserPrice.BundledProductId);
            // A missing bundle is rejected here only when the request moves the row to a different
            // bundle.
            if (entity.BundleProductId != productBundleUserPrice.BundledProductId && bundledProduct is null)
            {
                throw new EntityNotFoundException(productBundleUserPrice.BundledProductId, typeof(ProductBundledModel));
            }

            // Any existing price for the requested group on the target bundle blocks the update.
            // The edited row cannot match, because either it sits on another bundle or it still
            // carries its old group.
            if (bundledProduct.UserPrices.Where(a => a.UserGroupId == productBundleUserPrice.UserGroupId).Count()>0)
            {
                throw new EntityAlreadyReferencedException<UserGroupModel, ProductBundledModel>(
                               productBundleUserPrice.UserGroupId, productBundleUserPrice.BundledProductId);
            }

            // The user group is looked up only when it changes; a group that is kept is not
            // checked again.
            if (entity.UserGroupId != productBundleUserPrice.UserGroupId)
            {
                var userGroupExist = await cx.UserGroups.AnyAsync(a => a.Id == productBundleUserPrice.UserGroupId);
                if (!userGroupExist)
                {
                    throw new EntityNotFoundException(productBundleUserPrice.UserGroupId, typeof(UserGroupModel));
                }
            }
        }

        // The entity is tracked by this context, so setting its properties is enough for
        // SaveChangesAsync to write them.
        entity.BundleProductId = productBundleUserPrice.BundledProductId;
        entity.UserGroupId = productBundleUserPrice.UserGroupId;
        entity.Price= productBundleUserPrice.Price;
        
        await cx.SaveChangesAsync();
        return new UpdateResult();
    }


    /// <summary>
    /// The row must match both the bundle and the price Id, so a price Id that belongs to another
    /// bundle is reported as not found. The exception carries the id argument.
    /// </summary>
    public async Task<DeleteResult> DeleteBundledProductUserPriceAsync(int id, int bundledProductId, int userPriceId)
    {
        using var cx = GetDbNonProxyContext();

        var entity = await cx.BunledProductUserPrices.Where(a=>a.BundleProductId == bundledProductId && a.Id == userPriceId)
                        .FirstOrDefaultAsync();
        if (entity is null)
        {
            throw new EntityNotFoundException(id, typeof(ProductBundledUserPriceModel));
        }

        cx.BunledProductUserPrices.Remove(entity);

        await cx.SaveChangesAsync();
        return new DeleteResult();
        
    }

    /// <summary>
    /// The owning product is loaded with its disallow entries and then projected; a product with no
    /// entries yields an empty sequence.
    /// </summary>
    public async Task<IEnumerable<ProductDisallowedUserGroupModel>> GetDisallowedUserGroupsAsync(int id)
    {
        using var cx = GetDbNonProxyContext();

        var product = await cx.Products.Include(a => a.DisallowedUserGroups)
                    .Where(a => a.Id == id)
                    .FirstOrDefaultAsync();
        if (product is null)
        {
            throw new EntityNotFoundException(id, typeof(ProductModel));
        }

        var models = product.DisallowedUserGroups.Select(
            a => new ProductDisallowedUserGroupModel()
            {
                Id = a.Id,
                ProductId = a.ProductId,
                UserGroupId = a.UserGroupId,
                IsDisallowed = a.IsDisallowed
            });

        return models;
    }

    /// <summary>
    /// Adds a disallow entry for one user group to the product given by id and returns the new
    /// entry's Id.
    /// </summary>
    public async Task<CreateResult> CreateDisallowedUserGroupAsync(int id, ProductDisallowedUserGroupModelCreate productDisallowedUserGroup)
    {
       
        using var cx = GetDbNonProxyContext();

        var product = await cx.Products.Include(a => a.DisallowedUserGroups)
                    .Where(a => a.Id == id).FirstOrDefaultAsync();
        if (product is null)
        {
            throw new EntityNotFoundException(id, typeof(ProductModel));
        }

       // Each product may hold at most one entry per user group; a second entry for the same group
       // is rejected before the group's existence is checked.
       if (product.DisallowedUserGroups.Where(a => a.UserGroupId == productDisallowedUserGroup.UserGroupId).Count() > 0)
       {
            throw new EntityAlreadyReferencedException<UserGroupModel, ProductModel>(
                                productDisallowedUserGroup.UserGroupId, id);
       }

       var userGroupExits = await cx.UserGroups.AnyAsync(a => a.Id == productDisallowedUserGroup.UserGroupId);
       if (!userGroupExits)
       {
            throw new EntityNotFoundException(productDisallowedUserGroup.UserGroupId, typeof(UserGroupModel));
       }

       var disallowedUserGroupEntity = new ProductUserGroupDisallowed();
       disallowedUserGroupEntity.UserGroupId = productDisallowedUserGroup.UserGroupId;
       disallowedUserGroupEntity.IsDisallowed = productDisallowedUserGroup.IsDisallowed;
       // Adding the entity to the tracked product's collection links it to the product, so
       // ProductId is not set by hand here.
       product.DisallowedUserGroups.Add(disallowedUserGroupEntity);

       await cx.SaveChangesAsync();
       // The Id is read after SaveChangesAsync, which fills in the key generated by the database.
       return new CreateResult
       {
           Id = disallowedUserGroupEntity.Id
       };
    }

    /// <summary>
    /// The requested user group must exist even when it is unchanged; this check runs before the
    /// entry itself is loaded.
    /// </summary>
    public async Task<UpdateResult> UpdateDisallowedUserGroupAsync(ProductDisallowedUserGroupModelUpdate productDisallowedUserGroup)
    {
        using var cx = GetDbNonProxyContext();

        var userGroupExits = await cx.UserGroups.AnyAsync(a => a.Id == productDisallowedUserGroup.UserGroupId);
        if (!userGroupExits)
        {
            throw new EntityNotFoundException(productDisallowedUserGroup.UserGroupId, typeof(UserGroupModel));
        }

        var entity = await cx.ProductUserGroupDisallowed
            .Where(a => a.Id == productDisallowedUserGroup.Id)
            .FirstOrDefaultAsync();
        if (entity is null)
        {
            throw new EntityNotFoundException(productDisallowedUserGroup.Id, typeof(ProductDisallowedUserGroupModel));
        }

        // The product and duplicate checks run only when the product or the group changes; a
        // change to IsDisallowed alone skips them.
        if (entity.ProductId != productDisallowedUserGroup.ProductId ||
            entity.UserGroupId != productDisallowedUserGroup.UserGroupId)
        {
            var product = await cx.Products.Include(a => a.DisallowedUserGroups)
                            .Where(a => a.Id == productDisallowedUserGroup.ProductId)
                            .FirstOrDefaultAsync();
            // A missing product is rejected only when the entry is being moved to a different
            // product.
            if (entity.ProductId != productDisallowedUserGroup.ProductId && product is null)
            {
                throw new EntityNotFoundException(productDisallowedUserGroup.ProductId, typeof(ProductModel));
            }

            // The entry's own Id is excluded, so an entry keeping its group while moving does not
            // count as its own duplicate.
            if (product.DisallowedUserGroups.Where(a => a.UserGroupId == productDisallowedUserGroup.UserGroupId && a.Id != productDisallowedUserGroup.Id).Count() > 0)
            {
                throw new EntityAlreadyReferencedException<UserGroupModel, ProductModel>(
                                    productDisallowedUserGroup.UserGroupId, productDisallowedUserGroup.ProductId);
            }


            if (entity.UserGroupId != productDisallowedUserGroup.UserGroupId)
            {
                var userGroupExist = await cx.UserGroups.AnyAsync(a => a.Id == productDisallowedUserGroup.UserGroupId);
                if (!userGroupExist)
                {
                    throw new EntityNotFoundException(productDisallowedUserGroup.UserGroupId, typeof(UserGroupModel));
                }
            }
        }

       
        // All three fields are written from the request, whichever of them changed.
        entity.ProductId = productDisallowedUserGroup.ProductId;
        entity.UserGroupId = productDisallowedUserGroup.UserGroupId;
        entity.IsDisallowed = productDisallowedUserGroup.IsDisallowed;

        await cx.SaveChangesAsync();
        return new UpdateResult();
    }



    public async Task<DeleteResult> DeleteDisallowedUserGroupAsync(int id, int productDisallowedUserGroupId)
    {
        using var cx = GetDbNonProxyContext();

        // The entry must belong to the product given by id; an entry Id under another product is
        // reported as not found.
        var entity = await cx.ProductUserGroupDisallowed
            .Where(a => a.ProductId == id && a.Id == productDisallowedUserGroupId)
            .FirstOrDefaultAsync();
        if (entity is null)
        {
            throw new EntityNotFoundException(productDisallowedUserGroupId, typeof(ProductDisallowedUserGroupModel));
        }
        cx.ProductUserGroupDisallowed.Remove(entity);

        await cx.SaveChangesAsync();
        return new DeleteResult();
    }
  
    /// <summary>
    /// The query runs against ProductTimes, so an id found only among other product kinds raises
    /// EntityNotFoundException.
    /// </summary>
    public async Task<IEnumerable<ProductTimeDisallowedHostGroupModel>> GetTimeProductDisallowedHostGroupsAsync(int id)
    {
        using var cx = GetDbNonProxyContext();

        var product = await cx.ProductTimes.Include(a => a.DisallowedHostsGroup)
                    .Where(a => a.Id == id)
                    .FirstOrDefaultAsync();
        if (product is null)
        {
            throw new EntityNotFoundException(id, typeof(Gizmo.DAL.Entities.ProductTime));
        }

        // HostGroupId and IsDisallowed are copied as they are, and ProductTimeId is exposed as
        // TimeProductId.
        var models = product.DisallowedHostsGroup.Select(
            a => new ProductTimeDisallowedHostGroupModel()
            {
                Id = a.Id,
                TimeProductId = a.ProductTimeId,
                HostGroupId= a.HostGroupId,
                IsDisallowed = a.IsDisallowed
            });

        return models;
    }

    public async Task<CreateResult> CreateTimeProductDisallowedHostGroupAsync(int id, ProductTimeDisallowedHostGroupModelCreate timeProductDisallowedHostGroup)
    {

        using var cx = GetDbNonProxyContext();

        // The base Products set is queried, and the type test below tells time products apart from
        // other kinds.
        var product = await cx.Products.Where(a=> a.Id == id).FirstOrDefaultAsync();
        if (product is null)
        {
            throw new EntityNotFoundException(id, typeof(Gizmo.DAL.Entities.ProductTime));
        }

        // Products that are not time products skip this block and reach the ProductException at
        // the end.
        if(product is Gizmo.DAL.Entities.ProductTime productTime)
        {
            // The host-group collection is loaded explicitly because the base query cannot include
            // a member of the derived type.
            await cx.Entry(productTime).Collection(a=>a.DisallowedHostsGroup).LoadAsync();

            // Each time product may hold at most one entry per host group.
            if (productTime.DisallowedHostsGroup.Where(a => a.HostGroupId == timeProductDisallowedHostGroup.HostGroupId).Count() > 0)
            {
                throw new EntityAlreadyReferencedException<HostGroupModel, Gizmo.DAL.Entities.ProductTime>(
                                   timeProductDisallowedHostGroup.HostGroupId, id);
            }

            var hstGroupExits = await cx.HostGroups.AnyAsync(a => a.Id == timeProductDisallowedHostGroup.HostGroupId);
            if (!hstGroupExits)
            {
                throw new EntityNotFoundException(timeProductDisallowedHostGroup.HostGroupId, typeof(HostGroupModel));
            }

            var disallowedHostGroupEntity = new ProductTimeHostDisallowed();
            // The foreign key is set directly, and the entity is also added to the tracked
            // collection.
            disallowedHostGroupEntity.ProductTimeId = id;
            disallowedHostGroupEntity.HostGroupId = timeProductDisallowedHostGroup.HostGroupId;
            disallowedHostGroupEntity.IsDisallowed = timeProductDisallowedHostGroup.IsDisallowed;
            productTime.DisallowedHostsGroup.Add(disallowedHostGroupEntity);

            await cx.SaveChangesAsync();
            return new CreateResult
            {
                Id = disallowedHostGroupEntity.Id
            };
        }
        // Reached when the id names an existing product that is not a time product.
        throw new ProductException(ProductExceptionErrorCode.NoError);
       
    }
}
