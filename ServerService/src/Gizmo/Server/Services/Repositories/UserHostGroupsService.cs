/*
 * Reads host groups from the database and returns them as models carrying only id and name. The
 * list method passes the whole HostGroups set to Pagination.PaginateAsync, maps the returned page
 * and copies its previous and next cursors; the lookup method fetches one group by id and throws
 * EntityNotFoundException when none exists. Each method opens its own non-proxy context and
 * disposes it before returning.
 */
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.Logging;
using Gizmo.DAL;
using Microsoft.Extensions.DependencyInjection;
using ServerService;

namespace Gizmo.Server.Services.Repositories
{
    [Register(typeof(IUserHostGroupsService))]
    public sealed class UserHostGroupsService : IUserHostGroupsService
    {
        /// <summary>
        /// Source of database contexts; each method creates and disposes its own.
        /// </summary>
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        private readonly ILogger _logger;
        private readonly IDatabaseLogService _databaseLog;

        public UserHostGroupsService(IGizmoDbContextProviderConcrete dbContextProvider,
            IDatabaseLogService databaseLogService, ILogger<UserHostGroupsService> logger)
        {
            _dbContextProvider = dbContextProvider;
            _databaseLog = databaseLogService;
            _logger = logger;
        }
        private ILogger Logger => _logger;

        /// <summary>
        /// Copies only Id and Name, so no navigation properties need to be loaded.
        /// </summary>
        private static UserHostGroupModel HostGroupEntityToDTO(HostGroup hostGroup)
        {
            var item = new UserHostGroupModel
            {
                Id = hostGroup.Id,
                Name = hostGroup.Name,
            };

            return item;
        }


        /// <summary>
        /// Retrieves all user host groups.
        /// </summary>
        /// <param name="filter">Query filter setting for filtering, paging, and sorting.</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>List of user host groups and cursor meta data for pagination</returns>
        public async Task<PagedList<UserHostGroupModel>> GetUserHostGroupsAsync(UserHostGroupsFilter filter, CancellationToken ct = default)
        {
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                // No filtering here: all narrowing, sorting and paging comes from the filter
                // inside PaginateAsync.
                var items = cx.HostGroups.AsQueryable();

                var result = await Pagination.PaginateAsync<HostGroup, UserHostGroupModel>(items, filter);

                var itemModels = new List<UserHostGroupModel>();
                foreach (var item in result.Data)
                {
                    var itemModel = HostGroupEntityToDTO(item);
                    itemModels.Add(itemModel);
                }

                // Cursors are copied so the caller can request the adjacent pages.
                var output = new PagedList<UserHostGroupModel>(itemModels);
                output.PrevCursor = result.PrevCursor;
                output.NextCursor = result.NextCursor;

                return output;
            }
        }


        /// <summary>
        /// Retrieves a user host group by id.
        /// </summary>
        /// <param name="id">User host group id (EntityBase.Id)</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>User host group</returns>
        /// <exception cref="EntityNotFoundException"></exception>
        public async Task<UserHostGroupModel> GetUserHostGroupByIdAsync(int id, CancellationToken ct = default)
        {
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                var items = cx.HostGroups.Where(a => a.Id == id);

                // Id is the key, so at most one group matches.
                var entity = await items.FirstOrDefaultAsync(ct);
                if (entity is null)
                {
                    // An unknown id throws instead of returning null, naming the model type in the
                    // exception.
                    throw new EntityNotFoundException(id, typeof(UserHostGroupModel));
                }

                var item = HostGroupEntityToDTO(entity);

                return item;
            }
        }
    }
}
