/*
 * Reads application categories from the database and turns them into user-facing models, either as
 * a cursor-paged list or as a single item by id. Each public method opens its own non-proxy
 * database context, queries the Categories set and maps every entity through the one static
 * converter. Because both paths share that converter, the list and the single item carry the same
 * fields.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ServerService;

namespace Gizmo.Server.Services.Repositories;

using DAL = Gizmo.DAL.Entities;

[Register(typeof(IUserApplicationCategoriesService))]
public sealed class UserApplicationCategoriesService : IUserApplicationCategoriesService
{
    /// <summary>
    /// Supplies a fresh database context for each call, so no context is held between requests.
    /// </summary>
    private readonly IGizmoDbContextProviderConcrete _dbContextProvider;

    private readonly ILogger<UserApplicationCategoriesService> _logger;
    private readonly IDatabaseLogService _databaseLog;

    public UserApplicationCategoriesService(
            IGizmoDbContextProviderConcrete dbContextProvider,
            IDatabaseLogService databaseLogService,
            ILogger<UserApplicationCategoriesService> logger)
    {
        _dbContextProvider = dbContextProvider;

        _databaseLog = databaseLogService;

        _logger = logger;
    }

    private ILogger Logger => _logger;

    #region Conversions

    /// <summary>
    /// Copies only Id, ParentId and Name, and both getters rely on it, so a new model field must be
    /// added here to reach either result.
    /// </summary>
    private static UserApplicationCategoryModel UserApplicationCategoryEntityToDTO(DAL.AppCategory applicationCategory)
    {
        return new UserApplicationCategoryModel
        {
            Id = applicationCategory.Id,
            ParentId = applicationCategory.ParentId,
            Name = applicationCategory.Name
        };
    }

    #endregion

    #region UserApplicationCategories

    public async Task<PagedList<UserApplicationCategoryModel>> GetUserApplicationCategoriesAsync(
            int userId,
            int? hostGroupId,
            UserApplicationCategoriesFilter filter,
            CancellationToken ct = default)
    {
        // The using declaration disposes the context when the method exits, after the awaited
        // pagination has loaded the page.
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        var query = cx.Categories.AsQueryable();

        // The filter controls paging, and the result holds one page of entities plus cursors for
        // the neighbouring pages.
        var result = await query.PaginateAsync<DAL.AppCategory, UserApplicationCategoryModel>(filter);

        var list = new List<UserApplicationCategoryModel>();

        // Mapping runs in memory on the already loaded page, so the converter does not have to
        // translate to SQL.
        foreach (var entity in result.Data!)
        {
            list.Add(UserApplicationCategoryEntityToDTO(entity));
        }

        // The cursors are passed through unchanged so a client can ask for the next or previous
        // page with them.
        return new PagedList<UserApplicationCategoryModel>(list)
        {
            PrevCursor = result.PrevCursor,
            NextCursor = result.NextCursor
        };
    }

    public async Task<UserApplicationCategoryModel?> GetUserApplicationCategoryByIdAsync(
            int userId,
            int? hostGroupId,
            int id,
            CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        var query = cx.Categories.Where(a => a.Id == id);

        // Yields null when no row has this id, and that null is turned into an exception below.
        var entity = await query.FirstOrDefaultAsync(ct);

        if (entity == null)
        {
            // A missing id ends in this exception, so despite the nullable return type this method
            // does not return null.
            throw new EntityNotFoundException(id, typeof(UserApplicationCategoryModel));
        }

        return UserApplicationCategoryEntityToDTO(entity);
    }

    #endregion
}
