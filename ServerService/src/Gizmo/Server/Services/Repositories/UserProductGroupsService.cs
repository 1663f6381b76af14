using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ServerService;
using Microsoft.Extensions.Logging;
namespace Gizmo.Server.Services.Repositories;

/// <summary>
/// Provides a concrete implementation of the <see cref="IUserProductGroupsService"/> interface.
/// This class handles operations related to product groups,
/// including retrieval, filtering, and manipulation of product groups data,
/// and interacts with the database to achieve these operations.
/// </summary>
[Register(typeof(IUserProductGroupsService))]
public sealed class UserProductGroupsService : IUserProductGroupsService
{
    /// <summary>
    /// The database context provider responsible for managing DB connections and operations.
    /// </summary>
    private readonly IGizmoDbContextProviderConcrete _dbContextProvider;

    /// <summary>
    /// The logger instance for logging purposes.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// The database log service for recording database access logs.
    /// </summary>
    private readonly IDatabaseLogService _databaseLog;

    public UserProductGroupsService(
        IGizmoDbContextProviderConcrete dbContextProvider,
        IDatabaseLogService databaseLogService,
        ILogger<UserProductGroupsService> logger)
    {
        _dbContextProvider = dbContextProvider;
        _databaseLog = databaseLogService;
        _logger = logger;
    }

    #region Properties

    private ILogger Logger => _logger;

    #endregion Properties

    #region Helper methods

    /// <summary>
    /// Converts a productGroup entity from the database context into a <see cref="UserProductGroupModel"/> model.
    /// </summary>
    /// <param name="productGroup">The productGroup entity to be converted.</param>
    /// <returns>A model representing the product group entity.</returns>
    private static UserProductGroupModel UserProductGroupEntityToDTO(ProductGroup productGroup)
    {
        // SortOption and DisplayOrder are copied unchanged. Sorting products within a group is
        // left to callers reading SortOption.
        var userProductGroupModel = new UserProductGroupModel
        {
            Id = productGroup.Id,
            Name = productGroup.Name,
            SortOption = productGroup.SortOption,
            DisplayOrder = productGroup.DisplayOrder,
        };

        return userProductGroupModel;
    }

    #endregion

    #region IUserProductGroupsService

    /// <summary>
    /// Asynchronously retrieves a paginated list of user product group entity based on the provided filter criteria.
    /// This method allows for filtering, sorting, and pagination by applying various conditions specified in the <paramref name="filter"/> parameter.
    /// </summary>
    /// <param name="userId">The unique identifier of the user whose product groups are to be retrieved.</param>
    /// <param name="hostGroupId">The unique identifier of the host group associated with the user. Can be <c>null</c> if not applicable.</param>
    /// <param name="filter">The criteria for filtering, sorting, and paginating the product group list.</param>
    /// <param name="ct">The cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task representing the asynchronous operation, where T is a <see cref="PagedList{UserProductGroupModel}"/> containing the data and pagination details.</returns>
    public async Task<PagedList<UserProductGroupModel>> GetUserProductGroupsAsync(
        int userId,
        int? hostGroupId,
        UserProductGroupsFilter filter,
        CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        // No ordering is applied before pagination. Any stable sequence has to come from
        // PaginateAsync or the filter, even though groups carry a DisplayOrder.
        var query = cx.ProductGroups
            .AsQueryable();

        // The cancellation token is not passed to pagination, so only operations that are given ct
        // can be cancelled.
        var pagedList = await query.PaginateAsync<ProductGroup, UserProductGroupModel>(filter);

        var listProductGroup = new List<UserProductGroupModel>();

        foreach (var productGroup in pagedList.Data)
        {
            listProductGroup.Add(UserProductGroupEntityToDTO(productGroup));
        }

        // The cursors are copied from the entity page so that paging through the mapped results
        // stays consistent with the underlying query.
        var pagedResult = new PagedList<UserProductGroupModel>(listProductGroup)
        {
            PrevCursor = pagedList.PrevCursor,
            NextCursor = pagedList.NextCursor,
        };

        return pagedResult;
    }

    /// <summary>
    /// Asynchronously retrieves a user product group entity by its ID.
    /// This method fetches the specified product group from the database by its unique identifier (ID) and returns its details.
    /// </summary>
    /// <param name="userId">The unique identifier of the user whose product group is to be retrieved.</param>
    /// <param name="hostGroupId">The unique identifier of the host group associated with the user. Can be <c>null</c> if not applicable.</param>
    /// <param name="id">The unique identifier of the product group to be retrieved.</param>
    /// <param name="ct">The cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task representing the asynchronous operation, where T is a <see cref="UserProductGroupModel"/> containing the product group's info.</returns>
    /// <exception cref="EntityNotFoundException">Thrown when the specified product group is not found in the database by the given ID.</exception>
    public async Task<UserProductGroupModel> GetUserProductGroupByIdAsync(
        int userId,
        int? hostGroupId,
        int id,
        CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        // No user or host group restriction applies, so any existing group id resolves for every
        // user.
        var query = cx.ProductGroups
            .Where(group => group.Id == id)
            .AsQueryable();

        // A missing id throws EntityNotFoundException tagged with the product group model type, so
        // callers never receive null.
        var productGroup = await query.FirstOrDefaultAsync(ct) ?? throw new EntityNotFoundException(id, typeof(UserProductGroupModel));
        var productGroupModel = UserProductGroupEntityToDTO(productGroup);
        return productGroupModel;
    }

    #endregion IUserProductGroupsService
}
