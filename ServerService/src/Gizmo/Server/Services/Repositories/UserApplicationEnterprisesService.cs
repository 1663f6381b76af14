/*
 * Serves application enterprises to users as cursor-paged lists or as a single record looked up by
 * id. Both methods create and dispose their own non-proxy context, read the Enterprises set and
 * convert each row with the shared static mapper. The list keeps the cursors that pagination
 * returns, while the id lookup throws instead of returning nothing.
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

[Register(typeof(IUserApplicationEnterprisesService))]
public sealed class UserApplicationEnterprisesService : IUserApplicationEnterprisesService
{
    /// <summary>
    /// A new context is taken from this provider on every call and released when that call ends.
    /// </summary>
    private readonly IGizmoDbContextProviderConcrete _dbContextProvider;

    private readonly ILogger<UserApplicationEnterprisesService> _logger;
    private readonly IDatabaseLogService _databaseLog;

    public UserApplicationEnterprisesService(
            IGizmoDbContextProviderConcrete dbContextProvider,
            IDatabaseLogService databaseLogService,
            ILogger<UserApplicationEnterprisesService> logger)
    {
        _dbContextProvider = dbContextProvider;

        _databaseLog = databaseLogService;

        _logger = logger;
    }

    private ILogger Logger => _logger;

    #region Conversions

    /// <summary>
    /// Only Id and Name reach the model, and both the list and the id lookup go through this
    /// mapper.
    /// </summary>
    private static UserApplicationEnterpriseModel UserApplicationEnterpriseEntityToDTO(DAL.AppEnterprise applicationEnterprise)
    {
        return new UserApplicationEnterpriseModel
        {
            Id = applicationEnterprise.Id,
            Name = applicationEnterprise.Name
        };
    }

    #endregion

    #region UserApplicationEnterprises

    public async Task<PagedList<UserApplicationEnterpriseModel>> GetUserApplicationEnterprisesAsync(
            int userId,
            int? hostGroupId,
            UserApplicationEnterprisesFilter filter,
            CancellationToken ct = default)
    {
        // The context lives until the method returns, which covers the awaited query that fills
        // the page.
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        var query = cx.Enterprises.AsQueryable();

        // Pagination is driven entirely by the filter and returns the page's entities together
        // with its previous and next cursors.
        var result = await query.PaginateAsync<DAL.AppEnterprise, UserApplicationEnterpriseModel>(filter);

        var list = new List<UserApplicationEnterpriseModel>();

        // Each loaded entity is converted in memory, keeping the page order produced by
        // pagination.
        foreach (var entity in result.Data!)
        {
            list.Add(UserApplicationEnterpriseEntityToDTO(entity));
        }

        // The cursor values are copied onto the new list so paging can continue from this result.
        return new PagedList<UserApplicationEnterpriseModel>(list)
        {
            PrevCursor = result.PrevCursor,
            NextCursor = result.NextCursor
        };
    }

    public async Task<UserApplicationEnterpriseModel?> GetUserApplicationEnterpriseByIdAsync(
            int userId,
            int? hostGroupId,
            int id,
            CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        var query = cx.Enterprises.Where(a => a.Id == id);

        var entity = await query.FirstOrDefaultAsync(ct);

        if (entity == null)
        {
            // An unknown id is reported by throwing, so callers never receive null from this
            // method.
            throw new EntityNotFoundException(id, typeof(UserApplicationEnterpriseModel));
        }

        return UserApplicationEnterpriseEntityToDTO(entity);
    }

    #endregion
}
