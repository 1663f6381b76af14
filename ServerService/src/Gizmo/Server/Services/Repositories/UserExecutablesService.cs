/*
 * Reads executable records from the database and turns them into user-facing models, either as
 * cursor-paged lists or one at a time by id. Each public method opens its own non-proxy context
 * from the injected provider and disposes it when its using block ends, so every related row the
 * mapping needs is eager-loaded first. Paged queries go through Pagination.PaginateAsync, which
 * returns a page of entities together with previous and next cursors that are copied onto the
 * output list. Image presence is looked up separately in AppExeImage, whose rows are matched on
 * the executable's own id.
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
    [Register(typeof(IUserExecutablesService))]
    public sealed class UserExecutablesService : IUserExecutablesService
    {
        /// <summary>
        /// Source of database contexts; every method here creates its own context from it and owns
        /// that context until the end of its using block.
        /// </summary>
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        private readonly ILogger _logger;
        private readonly IDatabaseLogService _databaseLog;

        public UserExecutablesService(IGizmoDbContextProviderConcrete dbContextProvider,
            IDatabaseLogService databaseLogService, ILogger<UserExecutablesService> logger)
        {
            _dbContextProvider = dbContextProvider;
            _databaseLog = databaseLogService;
            _logger = logger;
        }
        private ILogger Logger => _logger;

        /// <summary>
        /// Publisher, developer and title may be null and are then treated as empty strings;
        /// placeholder matching ignores case, so a path "%EntryTitle%\run.exe" with title "Chess"
        /// becomes "Chess\run.exe". The executable's PersonalFiles (with each PersonalFile) and
        /// Deployments must already be loaded, because they are read here and the context may be
        /// gone when the result is enumerated.
        /// </summary>
        private static UserExecutableModel UserExecutableEntityToDTO(AppExe executable, string publisherName, string developerName, string applicationTitle)
        {
            var executablePath = executable.ExecutablePath;
            executablePath = executablePath.Replace("%ENTRYPUBLISHER%", publisherName ?? string.Empty, StringComparison.InvariantCultureIgnoreCase);
            executablePath = executablePath.Replace("%ENTRYDEVELOPER%", developerName ?? string.Empty, StringComparison.InvariantCultureIgnoreCase);
            executablePath = executablePath.Replace("%ENTRYTITLE%", applicationTitle ?? string.Empty, StringComparison.InvariantCultureIgnoreCase);
            
            // PersonalFiles keeps only links whose PersonalFile is Accessible, so an executable
            // with three links of which one file is inaccessible yields two entries; deployments
            // are passed through without filtering.
            var item = new UserExecutableModel
            {
                Id = executable.Id,
                ApplicationId = executable.AppId,
                Caption = executable.Caption,
                Description = executable.Description,
                DisplayOrder = executable.DisplayOrder,
                Options = executable.Options,
                Modes = executable.Modes,
                Accessible = executable.Accessible,
                ExecutablePath = executablePath,
                PersonalFiles = executable.PersonalFiles
                    .Where(a => a.PersonalFile.Accessible)
                    .Select(a => new UserExecutablePersonalFileModel
                { 
                    PersonalFileId = a.PersonalFileId,
                    UseOrder = a.UseOrder,
                }),
                DeploymentProfiles = executable.Deployments
                    .Select(a => new UserExecutableDeploymentProfileModel
                { 
                    DeploymentProfileId = a.DeploymentId,
                })
            };

            return item;
        }

        /// <summary>
        /// Copies a link row as is, with no accessibility check; callers filter before mapping.
        /// </summary>
        private static UserExecutablePersonalFileModel UserExecutablePersonalFileEntityToDTO(AppExePersonalFile executablePersonalFile)
        {
            var item = new UserExecutablePersonalFileModel
            {
                PersonalFileId = executablePersonalFile.PersonalFileId,
                UseOrder = executablePersonalFile.UseOrder,
            };

            return item;
        }

        /// <summary>
        /// Retrieves all user executables.
        /// </summary>
        /// <param name="userId">Current user id</param>
        /// <param name="hostGroupId">Current host group id</param>
        /// <param name="filter">Query filter setting for filtering, paging, and sorting.</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>List of user executables and cursor meta data for pagination</returns>
        public async Task<PagedList<UserExecutableModel>> GetUserExecutablesAsync(int userId, int? hostGroupId, UserExecutablesFilter filter, CancellationToken ct = default)
        {
            // The context is disposed when this block ends, so the query, the image lookup and the
            // mapping all happen inside it.
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                // The string include loads the PersonalFile behind each link, which the Accessible
                // filter in the mapper reads; App, Publisher and Developer supply the values for
                // the path placeholders.
                var items = cx.AppExes
                    .Include(a => a.PersonalFiles).Include("PersonalFiles.PersonalFile")
                    .Include(a => a.Deployments)
                    .Include(a => a.App)
                    .Include(a => a.App.Publisher)
                    .Include(a => a.App.Developer)
                    .AsQueryable();

                // PaginateAsync applies the filter's filtering, sorting and paging and returns
                // only the current page in Data along with its cursors.
                var result = await Pagination.PaginateAsync<AppExe, UserExecutableModel>(items, filter);

                #region Image
                // get image item identifiers.
                var exeIds = result.Data.Select(a => a.Id);
                // One query for the whole page: for executable ids 4, 7 and 9 where only 4 and 9
                // have a non-null image, this returns [4, 9].
                var exeImageItemIds = await cx.AppExeImage
                    .Where(a => exeIds.Contains(a.Id) && a.Image != null)
                    .Select(a => a.Id)
                    .ToListAsync();
                #endregion

                var itemModels = new List<UserExecutableModel>();
                foreach (var item in result.Data)
                {
                    // App must be loaded here; a missing publisher or developer gives null through
                    // the null-conditional access, which the mapper turns into an empty string.
                    var itemModel = UserExecutableEntityToDTO(item, item.App.Publisher?.Name, item.App.Developer?.Name, item.App.Title);
                    // Exe image picture?.
                    if (exeImageItemIds.Contains(itemModel.Id))
                    {
                        // The image id is the executable id itself; executables without an image
                        // keep ImageId unset.
                        itemModel.ImageId = itemModel.Id;
                    }

                    itemModels.Add(itemModel);
                }

                // Cursors come from the pagination result so the caller can request the adjacent
                // pages.
                var output = new PagedList<UserExecutableModel>(itemModels);
                output.PrevCursor = result.PrevCursor;
                output.NextCursor = result.NextCursor;

                return output;
            }
        }


        /// <summary>
        /// Retrieves a user executable by id.
        /// </summary>
        /// <param name="userId">Current user id</param>
        /// <param name="hostGroupId">Current host group id</param>
        /// <param name="id">User executable id (EntityBase.Id)</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>User executable</returns>
        /// <exception cref="EntityNotFoundException"></exception>
        public async Task<UserExecutableModel> GetUserExecutableByIdAsync(int userId, int? hostGroupId, int id, CancellationToken ct = default)
        {
            // Same eager loading as the list method, since the same mapper reads the same
            // navigations.
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                var items = cx.AppExes
                    .Include(a => a.PersonalFiles).Include("PersonalFiles.PersonalFile")
                    .Include(a => a.Deployments)
                    .Include(a => a.App)
                    .Include(a => a.App.Publisher)
                    .Include(a => a.App.Developer)
                    .AsQueryable();

                #region Filtering
                items = items.Where(a => a.Id == id);
                #endregion

                // Id is the key, so at most one row matches.
                var entity = await items.FirstOrDefaultAsync(ct);
                if (entity is null)
                {
                    // An unknown id throws instead of returning null.
                    throw new EntityNotFoundException(id, typeof(UserExecutableModel));
                }

                var item = UserExecutableEntityToDTO(entity, entity.App.Publisher?.Name, entity.App.Developer?.Name, entity.App.Title);

                #region Image
                // Exe image picture?
                item.ImageId = cx.AppExeImage
                    .Where(a => a.Id == entity.Id && a.Image != null)
                    .Select(a => (int?)a.Id)
                    .FirstOrDefault();
                #endregion

                // ImageId holds the executable id when an image exists and null otherwise, because
                // projecting to int? makes FirstOrDefault return null rather than 0.
                return item;
            }
        }


        /// <summary>
        /// Retrieves all personal files associated with a specific executable.
        /// </summary>
        /// <param name="userId">Current user id</param>
        /// <param name="hostGroupId">Current host group id</param>
        /// <param name="filter">Query filter setting for filtering, paging, and sorting.</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>List of user executable personal files and cursor meta data for pagination</returns>
        public async Task<PagedList<UserExecutablePersonalFileModel>> GetUserExecutablePersonalFilesAsync(int userId, int? hostGroupId, UserExecutablePersonalFilesFilter filter, CancellationToken ct = default)
        {
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                // The accessibility filter is applied before paging, so page sizes and cursors
                // count only links to accessible files.
                var items = cx.AppExePersonalFiles.Where(a => a.PersonalFile.Accessible).AsQueryable();

                var result = await Pagination.PaginateAsync<AppExePersonalFile, UserExecutablePersonalFileModel>(items, filter);

                var itemModels = new List<UserExecutablePersonalFileModel>(); 
                foreach (var item in result.Data)
                {
                    // No navigation is read during mapping, so no includes are needed on this
                    // query.
                    var itemModel = UserExecutablePersonalFileEntityToDTO(item);
                    itemModels.Add(itemModel);
                }

                // The page keeps the order PaginateAsync returned.
                var output = new PagedList<UserExecutablePersonalFileModel>(itemModels);
                output.PrevCursor = result.PrevCursor;
                output.NextCursor = result.NextCursor;

                return output;
            }
        }
    }
}
