using Microsoft.EntityFrameworkCore;

using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;

namespace ServerService
{
    partial class Service
    {
        private static ApplicationDeploymentModel ApplicationDeploymentEntityToDTO(Deployment entity)
        {
            return new ApplicationDeploymentModel()
            {
                Id = entity.Id,
                Name = entity.Name,
                Source = entity.Source,
                Destination = entity.Destination,
                Options = entity.Options
            };
        }

        public async Task<PagedList<ApplicationDeploymentModel>> GetApplicationDeploymentsAsync(ApplicationDeploymentsFilter filter)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // Paging runs on the entities, and the cursors are copied over unchanged.
                var pagedResult = await cx.Deployments.AsQueryable().PaginateAsync(filter);

                var result = new PagedList<ApplicationDeploymentModel>(pagedResult.Data.Select(ApplicationDeploymentEntityToDTO).ToList())
                {
                    PrevCursor = pagedResult.PrevCursor,
                    NextCursor = pagedResult.NextCursor
                };

                return result;
            }
        }

        public async Task<ApplicationDeploymentModel> GetApplicationDeploymentByIdAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.Deployments.Where(a => a.Id == id).FirstOrDefaultAsync();

                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(ApplicationDeploymentModel));

                return ApplicationDeploymentEntityToDTO(entity);
            }
        }

        public async Task<CreateResult> CreateApplicationDeploymentAsync(ApplicationDeploymentModelCreate item)
        {
            var entity = new Deployment()
            {
                Name = item.Name,
                Source = item.Source,
                Destination = item.Destination,
                Options = item.Options
            };

            using (var cx = GetDbNonProxyContext())
            {
                cx.Deployments.Add(entity);
                await cx.SaveChangesAsync();
                // Id is read after SaveChangesAsync, once the generated key has been filled in.
                return new CreateResult() { Id = entity.Id };
            }
        }

        public async Task<UpdateResult> UpdateApplicationDeploymentAsync(ApplicationDeploymentModelUpdate item)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.Deployments.Where(a => a.Id == item.Id).FirstOrDefaultAsync();

                if (entity == null)
                    throw new EntityNotFoundException(item.Id, typeof(ApplicationDeploymentModel));

                // All four fields are replaced from item and nothing is merged. A field left empty
                // in the update is stored empty.
                entity.Name = item.Name;
                entity.Source = item.Source;
                entity.Destination = item.Destination;
                entity.Options = item.Options;

                await cx.SaveChangesAsync();
                return new UpdateResult();
            }
        }

        public async Task<DeleteResult> DeleteApplicationDeploymentAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.Deployments.Where(a => a.Id == id).FirstOrDefaultAsync();

                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(ApplicationDeploymentModel));

                // The entity is loaded first, so a missing id throws before anything is removed.
                cx.Deployments.Remove(entity);
                await cx.SaveChangesAsync();
                return new DeleteResult();
            }
        }
    }
}
