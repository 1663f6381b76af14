using Microsoft.EntityFrameworkCore;

using Gizmo.DAL;
using Gizmo.DAL.Entities;

namespace ServerService
{
    partial class Service
    {
        /// <summary>
        /// Converts a <see cref="AppEnterprise"/> DAL entity to a <see cref="ApplicationEnterpriseModel"/> DTO.
        /// </summary>
        /// <param name="enterprise">The <see cref="AppEnterprise"/> DAL entity to be converted.</param>
        /// <returns>A new <see cref="ApplicationEnterpriseModel"/> DTO with the data in <paramref name="enterprise"/>.</returns>
        private static Gizmo.Web.Api.Models.ApplicationEnterpriseModel ApplicationEnterpriseEntityToDTO(AppEnterprise enterprise)
        {
            var result = new Gizmo.Web.Api.Models.ApplicationEnterpriseModel()
            {
                Id = enterprise.Id,
                Guid = enterprise.Guid,
                Name = enterprise.Name,
            };

            return result;
        }

        /// <summary>
        /// Converts a <see cref="IApplicationEnterpriseModel"/> DTO into a <see cref="AppEnterprise"/>.
        /// </summary>
        /// <param name="enterprise">The <see cref="IApplicationEnterpriseModel"/> DTO to be converted.</param>
        /// <returns>A <see cref="AppEnterprise"/> DAL entity based on the data in <paramref name="enterprise"/>.</returns>
        private static AppEnterprise ApplicationEnterpriseDTOToEntity(Gizmo.Web.Api.Models.Abstractions.IApplicationEnterpriseModel enterprise)
        {
            var result = new AppEnterprise();

            // Only update models carry an identifier, so a create model leaves Id at 0 and the
            // database assigns the key on insert.
            if (enterprise is Gizmo.Web.Api.Models.Abstractions.IModelIntIdentifier idModel)
            {
                result.Id = idModel.Id;
            }
            result.Name = enterprise.Name;

            return result;
        }
        /// <summary>
        /// Gets a paginated list of Enterprise entities.
        /// </summary>
        /// <param name="filter">
        /// Specifies a filter that can be applied to the returned values, as well as
        /// it's pagination options.
        /// </param>
        /// <returns>A collection of entities matching the filter in <paramref name="filter"/>.</returns>
        public async Task<Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.ApplicationEnterpriseModel>> GetAppEnterprisesAsync(Gizmo.Web.Api.Models.ApplicationEnterprisesFilter filter)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // No filter fields are applied here; the filter only drives pagination.
                IQueryable<AppEnterprise> query = cx.Enterprises.AsQueryable();

                // The pagination helper returns one page plus the cursors needed to fetch the
                // neighbouring pages.
                var pagedResult = await Pagination.PaginateAsync(query, filter);

                List<Gizmo.Web.Api.Models.ApplicationEnterpriseModel> data = new List<Gizmo.Web.Api.Models.ApplicationEnterpriseModel>();
                foreach (AppEnterprise application in pagedResult.Data)
                {
                    data.Add(ApplicationEnterpriseEntityToDTO(application));
                }
                // Cursors are passed through unchanged so the caller can request the previous or
                // next page.
                var result = new Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.ApplicationEnterpriseModel>(data)
                {
                    PrevCursor = pagedResult.PrevCursor,
                    NextCursor = pagedResult.NextCursor
                };

                return result;
            }
        }
        /// <summary>
        /// Retrieves an <see cref="Gizmo.Web.Api.Models.ApplicationEnterpriseModel"/> by its ID.
        /// </summary>
        /// <param name="id">The id of the <see cref="AppEnterprise"/> to be retrieved.</param>
        /// <returns>A <see cref="AppEnterprise"/> whose Id matches the one requested in <paramref name="id"/>.</returns>
        /// <exception cref="EntityNotFoundException">
        /// Thrown when no <see cref="AppEnterprise"/> exists with Id corresponding to <paramref name="id"/>.
        /// </exception>
        public async Task<Gizmo.Web.Api.Models.ApplicationEnterpriseModel> GetApplicationEnterpriseByIdAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                IQueryable<AppEnterprise> query = cx.Enterprises.Where(a => a.Id == id);

                // A non-positive or unknown Id simply yields null and is reported as not found.
                AppEnterprise? application = await query.FirstOrDefaultAsync();

                if (application == null)
                    throw new EntityNotFoundException(id, typeof(Gizmo.Web.Api.Models.ApplicationEnterpriseModel));

                var result = ApplicationEnterpriseEntityToDTO(application);

                return result;
            }
        }

        /// <summary>
        /// Creates a new <see cref="AppEnterprise"/> entity in the database.
        /// </summary>
        /// <param name="item">A new <see cref="AppEnterprise"/> model with the parameters for the new enterprise.</param>
        /// <returns>A <seealso cref="Gizmo.Web.Api.Models.CreateResult"/> containing the Id of the <see cref="AppEnterprise"/> created in the database.</returns>
        public async Task<Gizmo.Web.Api.Models.CreateResult> CreateApplicationEnterpriseAsync(Gizmo.Web.Api.Models.ApplicationEnterpriseModelCreate item)
        {
            var entity = ApplicationEnterpriseDTOToEntity(item);
            // The Guid is set only on creation and never taken from the caller; update paths mark
            // it unmodified so it stays fixed for the entity's lifetime.
            entity.Guid = Guid.NewGuid();

            using (var cx = GetDbNonProxyContext())
            {
                cx.Enterprises.Add(entity);
                await cx.SaveChangesAsync();
                return new Gizmo.Web.Api.Models.CreateResult() { Id = entity.Id };
            }
        }

        /// <summary>
        /// Updates the <see cref="AppEnterprise"/> model's parameters in the database.
        /// </summary>
        /// <param name="item">
        /// The <see cref="AppEnterprise"/> model with the new parameters to be updated in the database.
        /// The <see cref="AppEnterprise.Id"/> property in <paramref name="item"/> will be used to determine
        /// which <see cref="AppEnterprise"/> entity will be updated.
        /// </param>
        /// <returns>A <seealso cref="Gizmo.Web.Api.Models.UpdateResult"/>.</returns>
        public async Task<Gizmo.Web.Api.Models.UpdateResult> UpdateApplicationEnterpriseAsync(Gizmo.Web.Api.Models.ApplicationEnterpriseModelUpdate item)
        {
            var entity = ApplicationEnterpriseDTOToEntity(item);

            using (var cx = GetDbNonProxyContext())
            {
                // The detached entity is attached as Modified, so every mapped column except Guid
                // is written from the request. A field the caller leaves null overwrites the
                // stored value rather than keeping it.
                cx.Entry(entity).State = EntityState.Modified;
                // Without this line the Guid, which is empty on a freshly mapped entity, would
                // overwrite the value set at creation.
                cx.Entry(entity).Property(a => a.Guid).IsModified = false;

                // No existence check precedes the save; if no row has the given Id, Entity
                // Framework raises a concurrency exception because zero rows were affected.
                await cx.SaveChangesAsync();

                return new Gizmo.Web.Api.Models.UpdateResult();
            }
        }
        public async Task<Gizmo.Web.Api.Models.DeleteResult> DeleteApplicationEnterpriseAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // The existence check lets a missing Id surface as EntityNotFoundException instead
                // of a concurrency exception from deleting zero rows.
                var appEnterpriseExists = await cx.Enterprises.Where(a => a.Id == id).AnyAsync();
                if (!appEnterpriseExists)
                    throw new EntityNotFoundException(id, typeof(Gizmo.Web.Api.Models.ApplicationEnterpriseModel));
                // A stub with only the key set is enough for Entity Framework to issue the DELETE
                // without loading the row first.
                cx.Entry(new AppEnterprise() { Id = id }).State = EntityState.Deleted;

                await cx.SaveChangesAsync();

                return new Gizmo.Web.Api.Models.DeleteResult();
            }
        }
    }
}
