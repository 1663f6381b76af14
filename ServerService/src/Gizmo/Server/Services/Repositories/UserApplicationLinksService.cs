/*
 * Returns application links, such as captions and URLs attached to an application, either a page
 * at a time or singly by id. Each method opens a private non-proxy context, queries AppLinks and
 * maps rows with one static converter, so the list and single-item results have the same shape.
 * Pagination follows the filter, and its cursors are passed on to the caller.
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

[Register(typeof(IUserApplicationLinksService))]
public sealed class UserApplicationLinksService : IUserApplicationLinksService
{
    /// <summary>
    /// Each method asks this provider for its own context, and the context is disposed when that
    /// method finishes.
    /// </summary>
    private readonly IGizmoDbContextProviderConcrete _dbContextProvider;

    private readonly ILogger<UserApplicationLinksService> _logger;
    private readonly IDatabaseLogService _databaseLog;

    public UserApplicationLinksService(
            IGizmoDbContextProviderConcrete dbContextProvider,
            IDatabaseLogService databaseLogService,
            ILogger<UserApplicationLinksService> logger)
    {
        _dbContextProvider = dbContextProvider;

        _databaseLog = databaseLogService;

        _logger = logger;
    }

    private ILogger Logger => _logger;

    #region Conversions

    /// <summary>
    /// The entity's AppId becomes ApplicationId in the model, and DisplayOrder is copied as stored;
    /// the ordering of a page is left to pagination.
    /// </summary>
    private static UserApplicationLinkModel UserApplicationLinkEntityToDTO(DAL.AppLink applicationLink)
    {
        return new UserApplicationLinkModel
        {
            Id = applicationLink.Id,
            ApplicationId = applicationLink.AppId,
            Caption = applicationLink.Caption,
            Description = applicationLink.Description,
            Url = applicationLink.Url,
            DisplayOrder = applicationLink.DisplayOrder
        };
    }

    #endregion

    #region UserApplicationLinks

    public async Task<PagedList<UserApplicationLinkModel>> GetUserApplicationLinksAsync(
            int userId,
            int? hostGroupId,
            UserApplicationLinksFilter filter,
            CancellationToken ct = default)
    {
        // Disposed at method exit, after the awaited paginated read has completed.
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        var query = cx.AppLinks.AsQueryable();

        // The filter decides which page is read, and the result carries that page's rows plus its
        // cursors.
        var result = await query.PaginateAsync<DAL.AppLink, UserApplicationLinkModel>(filter);

        var list = new List<UserApplicationLinkModel>();

        // Conversion happens after the rows are loaded, so it runs as plain C# rather than in the
        // query.
        foreach (var entity in result.Data!)
        {
            list.Add(UserApplicationLinkEntityToDTO(entity));
        }

        // The previous and next cursors are carried over so the caller can page onward.
        return new PagedList<UserApplicationLinkModel>(list)
        {
            PrevCursor = result.PrevCursor,
            NextCursor = result.NextCursor
        };
    }

    public async Task<UserApplicationLinkModel?> GetUserApplicationLinkByIdAsync(
            int userId,
            int? hostGroupId,
            int id,
            CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        var query = cx.AppLinks.Where(a => a.Id == id);

        // A null entity here means no link with this id exists.
        var entity = await query.FirstOrDefaultAsync(ct);

        if (entity == null)
        {
            // A missing link throws rather than returning null, even though the signature allows
            // null.
            throw new EntityNotFoundException(id, typeof(UserApplicationLinkModel));
        }

        return UserApplicationLinkEntityToDTO(entity);
    }

    #endregion
}
