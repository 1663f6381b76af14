/*
 * Performs create, read, update and delete on product groups, converting between database entities
 * and API models through two static mapping helpers. Each public method opens its own non-proxy
 * context, which is disposed when the method ends. Create and update reject a name that another
 * group already uses. Update and delete attach stub entities built from the given id instead of
 * loading the stored row first.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Gizmo.Server.Services.Repositories
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Logging;
    using System.Collections.Generic;
    using Microsoft.EntityFrameworkCore;
    using System.Linq;
    using Gizmo.Web.Api.Models;
    using Gizmo.Web.Api.Models.Abstractions;
    using Gizmo.DAL;
    using Gizmo.DAL.Contexts;
    using Gizmo.DAL.Entities;
    using ServerService;

    [Register(typeof(IProductGroupsService))]
    public sealed class ProductGroupsService : IProductGroupsService
    {
        readonly IGizmoDbContextProviderConcrete? _dbContextProvider;
        readonly ILogger _logger;
        readonly IDatabaseLogService _databaseLog;

        public ProductGroupsService(IGizmoDbContextProviderConcrete dbContextProvider,
            IDatabaseLogService databaseLogService, ILogger<ProductGroupsService> logger)
        {
            _dbContextProvider = dbContextProvider;
            _databaseLog = databaseLogService;
            _logger = logger;
        }

        ILogger Logger => _logger;

        /// <summary>
        /// Copies the Guid as well, so read results expose the identifier that create assigns and
        /// update preserves.
        /// </summary>
        private static ProductGroupModel ProductGroupEntityToDTO(ProductGroup productGroup) => new()
        {
            Id = productGroup.Id,
            Name = productGroup.Name,
            DisplayOrder = productGroup.DisplayOrder,
            SortOption = productGroup.SortOption,
            Guid = productGroup.Guid
        };
        /// <summary>
        /// The Id is copied only when the model implements IModelIntIdentifier; otherwise it stays
        /// at its default value. The Guid is never set here, so each caller must assign or protect
        /// it.
        /// </summary>
        private static ProductGroup ProductGroupDTOToEntity(IProductGroupModel productGroup)
        {
            var res = new ProductGroup
            {
                Name = productGroup.Name,
                DisplayOrder = productGroup.DisplayOrder,
                SortOption = productGroup.SortOption
            };
            if (productGroup is IModelIntIdentifier modelWithId)
            {
                res.Id = modelWithId.Id;
            }

            return res;
        }

        public async Task<PagedList<ProductGroupModel>> GetProductGroupsAsync(ProductGroupsFilter filter)
        {
            using var cx = _dbContextProvider.GetDbNonProxyContext();
            IQueryable<ProductGroup> query = cx.ProductGroups.AsQueryable();
            // A null or empty name skips filtering. Otherwise this is a substring match on the
            // group name.
            if (!string.IsNullOrEmpty(filter.GroupName))
            {
                query = query.Where(a => a.Name.Contains(filter.GroupName));
            }

            // Pagination returns entities and cursors. The entities are mapped to models one by
            // one, and the cursors are carried over unchanged into the new paged list.
            var items = await query.PaginateAsync<ProductGroup, ProductGroupModel>(filter);
            List<ProductGroupModel> dataRes = new();
            foreach (var entity in items.Data)
            {
                dataRes.Add(ProductGroupEntityToDTO(entity));
            }
            PagedList<ProductGroupModel> res = new(dataRes)
            {
                PrevCursor = items.PrevCursor,
                NextCursor = items.NextCursor
            };
            return res;
        }

        public async Task<ProductGroupModel> GetProductGroupByIdAsync(int id)
        {
            using var cx = _dbContextProvider.GetDbNonProxyContext();
            var query = cx.ProductGroups.Where(a => a.Id == id);
            var res = await query.FirstOrDefaultAsync();
            // A missing id raises EntityNotFoundException instead of returning null, so callers
            // never receive an empty model.
            if (res is null)
            {
                throw new EntityNotFoundException(id, typeof(ProductGroupModel));
            }

            return ProductGroupEntityToDTO(res);
        }
        public async Task<CreateResult> CreateProductGroupAsync(ProductGroupModelCreate item)
        {
            var entity = ProductGroupDTOToEntity(item);
            // A fresh Guid is needed because the mapping helper leaves it unset.
            entity.Guid = Guid.NewGuid();
            using var cx = _dbContextProvider.GetDbNonProxyContext();
            // The match is exact equality on the name, checked before the insert.
            var nameExist = await cx.ProductGroups.Where(a => a.Name == item.Name).AnyAsync();
            if (nameExist)
            {
                throw new NonUniqueEntityValueException(nameof(item.Name), item.Name, typeof(ProductGroupModelCreate));
            }

            cx.ProductGroups.Add(entity);
            // After saving, entity.Id holds the key generated by the database, and that key is
            // what CreateResult returns.
            await cx.SaveChangesAsync();
            return new CreateResult
            {
                Id = entity.Id
            };
        }

        public async Task<UpdateResult> UpdateProductGroupAsync(ProductGroupModelUpdate item)
        {
            var entity = ProductGroupDTOToEntity(item);
            using var cx = _dbContextProvider.GetDbNonProxyContext();
            // The group being updated is excluded, so saving it under its own unchanged name does
            // not count as a duplicate.
            var nameExist = await cx.ProductGroups.Where(a => a.Name == item.Name && a.Id != item.Id).AnyAsync();
            if (nameExist)
            {
                throw new NonUniqueEntityValueException(nameof(item.Name), item.Name, typeof(ProductGroupModelUpdate));
            }

            // Marking the stub as Modified writes every mapped column in one UPDATE without a
            // prior read. If no row has this Id, EF Core reports zero affected rows as a
            // concurrency exception when saving.
            cx.Entry(entity).State = EntityState.Modified;
            //not modify GUID regardless
            cx.Entry(entity).Property(a => a.Guid).IsModified = false;
            await cx.SaveChangesAsync();
            return new UpdateResult();
        }

        public async Task<DeleteResult> DeleteProductGroupAsync(int id)
        {
            using var cx = _dbContextProvider.GetDbNonProxyContext();
            var query = cx.ProductGroups.Where(a => a.Id == id);
            // Existence is checked first so that an unknown id surfaces as EntityNotFoundException
            // rather than as a failure during save.
            var entityExists = await query.AnyAsync();
            if (!entityExists)
            {
                throw new EntityNotFoundException(id, typeof(ProductGroupModel));
            }

            // A stub carrying only the key is enough for EF Core to issue a DELETE by Id without
            // loading the row.
            var deletedEntity = new ProductGroup()
            {
                Id = id
            };
            cx.Entry(deletedEntity).State = EntityState.Deleted;
            await cx.SaveChangesAsync();
            return new DeleteResult();
        }
    }
}
