using Microsoft.EntityFrameworkCore;

using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;

namespace ServerService
{
    partial class Service
    {
        private static ApplicationCategoryModel ApplicationCategoryEntityToDTO(AppCategory entity)
        {
            return new ApplicationCategoryModel()
            {
                Id = entity.Id,
                Name = entity.Name,
                ParentId = entity.ParentId
            };
        }

        public async Task<PagedList<ApplicationCategoryModel>> GetApplicationCategoriesAsync(ApplicationCategoriesFilter filter)
        {
            // Each call opens its own context and disposes it on return, so entities are never
            // tracked from one call to the next.
            using (var cx = GetDbNonProxyContext())
            {
                var pagedResult = await cx.Categories.AsQueryable().PaginateAsync(filter);

                // The cursors are copied from the entity page unchanged, so the caller pages with
                // them as given.
                var result = new PagedList<ApplicationCategoryModel>(pagedResult.Data.Select(ApplicationCategoryEntityToDTO).ToList())
                {
                    PrevCursor = pagedResult.PrevCursor,
                    NextCursor = pagedResult.NextCursor
                };

                return result;
            }
        }

        public async Task<ApplicationCategoryModel> GetApplicationCategoryByIdAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.Categories.Where(a => a.Id == id).FirstOrDefaultAsync();

                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(ApplicationCategoryModel));

                return ApplicationCategoryEntityToDTO(entity);
            }
        }

        public async Task<CreateResult> CreateApplicationCategoryAsync(ApplicationCategoryModelCreate item)
        {
            var entity = new AppCategory()
            {
                Name = item.Name,
                ParentId = item.ParentId
            };

            using (var cx = GetDbNonProxyContext())
            {
                cx.Categories.Add(entity);
                await cx.SaveChangesAsync();
                // Id is read after SaveChangesAsync, once the store has filled in the generated
                // key.
                return new CreateResult() { Id = entity.Id };
            }
        }

        public async Task<UpdateResult> UpdateApplicationCategoryAsync(ApplicationCategoryModelUpdate item)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.Categories.Where(a => a.Id == item.Id).FirstOrDefaultAsync();

                if (entity == null)
                    throw new EntityNotFoundException(item.Id, typeof(ApplicationCategoryModel));

                // Both fields are overwritten from item and nothing is merged, so an empty
                // ParentId in the update is stored as empty.
                entity.Name = item.Name;
                entity.ParentId = item.ParentId;

                await cx.SaveChangesAsync();
                return new UpdateResult();
            }
        }

        public async Task<DeleteResult> DeleteApplicationCategoryAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.Categories.Where(a => a.Id == id).FirstOrDefaultAsync();

                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(ApplicationCategoryModel));

                cx.Categories.Remove(entity);
                await cx.SaveChangesAsync();
                return new DeleteResult();
            }
        }
    }
}
