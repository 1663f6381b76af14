/*
 * Provides database access for user agreements: listing, paging, fetching, creating, updating and
 * deleting them, and clearing the accept states that users have recorded against them. Each public
 * method opens its own short-lived context from the injected provider and disposes it before
 * returning, so no tracked state is shared between calls. Agreement rows are turned into API
 * models through one mapping helper, and models into entities through another, which also packs
 * two booleans into the Options flags.
 */
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Gizmo.Server.Services.Repositories;

[Register(typeof(IUserAgreementsService))]
public sealed class UserAgreementsService : IUserAgreementsService
{
    private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
    private readonly ILogger _logger;
    private readonly IDatabaseLogService _databaseLog;

    public UserAgreementsService(IGizmoDbContextProviderConcrete dbContextProvider, IDatabaseLogService databaseLogService, ILogger<UserAgreementsService> logger)
    {
        _dbContextProvider = dbContextProvider;
        _databaseLog = databaseLogService;
        _logger = logger;
    }

    private ILogger Logger => _logger;

    /// <summary>
    /// Each boolean is set by testing its own bit in Options, so other bits in the stored value do
    /// not affect the result.
    /// </summary>
    private static UserAgreementModel UserAgreementEntityToDTO(UserAgreement userAgreement)
    {
        return new UserAgreementModel
        {
            Id = userAgreement.Id,
            Name = userAgreement.Name,
            Agreement = userAgreement.Agreement,
            IsEnabled = userAgreement.IsEnabled,
            IsRejectable = userAgreement.Options.HasFlag(UserAgreementOptions.IsRejectable),
            IgnoreState = userAgreement.Options.HasFlag(UserAgreementOptions.IgnoreState),
            DisplayOrder = userAgreement.DisplayOrder
        };
    }

    private static UserAgreement UserAgreementDTOToEntity(IUserAgreementModel userAgreement)
    {
        var entity = new UserAgreement();

        // The Id is copied only when the model carries one; otherwise it keeps its default, and on
        // insert the database-generated key is read back after SaveChanges.
        if (userAgreement is IModelIntIdentifier identifier)
            entity.Id = identifier.Id;

        entity.Name = userAgreement.Name;
        entity.Agreement = userAgreement.Agreement;
        entity.IsEnabled = userAgreement.IsEnabled;
        // Options starts from the entity's default and flags are OR-ed in. For example,
        // IsRejectable true and IgnoreState false gives just IsRejectable.
        if (userAgreement.IsRejectable)
        {
            entity.Options |= UserAgreementOptions.IsRejectable;
        }
        if (userAgreement.IgnoreState)
        {
            entity.Options |= UserAgreementOptions.IgnoreState;
        }
        entity.DisplayOrder = userAgreement.DisplayOrder;
        return entity;
    }

    public async Task<PagedList<UserAgreementModel>> GetUserAgreementsAsync(UserAgreementsFilter filter, CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        var qry = cx.UserAgreements.AsQueryable();

        // A null IsEnabled applies no enabled filter, so both enabled and disabled agreements are
        // returned.
        if (filter.IsEnabled != null)
            qry = qry.Where(a => a.IsEnabled == filter.IsEnabled);

        var pp = await ServerService.Pagination.PaginateAsync<UserAgreement, UserAgreementModel>(qry, filter, default);
        var response = new List<UserAgreementModel>();
        foreach (var entity in pp.Data)
        {
            response.Add(UserAgreementEntityToDTO(entity));
        }

        return new PagedList<UserAgreementModel>(response)
        {
            PrevCursor = pp.PrevCursor,
            NextCursor = pp.NextCursor
        };
    }
    public async Task<PagedList<UserAgreementModel>> GetPendingUserAgreementsForUser(int userId, UserAgreementsFilter filter, CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        var qry = cx.UserAgreements.AsQueryable();

        // Unlike the general listing, an unset IsEnabled here restricts results to enabled
        // agreements.
        if (filter.IsEnabled != null)
            qry = qry.Where(a => a.IsEnabled == filter.IsEnabled);
        else
            qry = qry.Where(a => a.IsEnabled);

        // An agreement counts as pending if the user has no state row for it, or its Options equal
        // exactly IgnoreState, or it is not rejectable and the user has a state row that is not
        // Accepted. For example, if the user has rejected a rejectable agreement, it is excluded.
        // If the user has rejected a non-rejectable one, it stays pending.
        qry = qry.Where(a => !a.UserAgreementStates.Any(b => b.UserId == userId) || a.Options == UserAgreementOptions.IgnoreState || (!a.Options.HasFlag(UserAgreementOptions.IsRejectable) && a.UserAgreementStates.Any(b => b.UserId == userId && b.AcceptState != UserAgreementAcceptState.Accepted)));

        var pp = await ServerService.Pagination.PaginateAsync<UserAgreement, UserAgreementModel>(qry, filter, default);
        var response = new List<UserAgreementModel>();
        foreach (var entity in pp.Data)
        {
            response.Add(UserAgreementEntityToDTO(entity));
        }

        return new PagedList<UserAgreementModel>(response)
        {
            PrevCursor = pp.PrevCursor,
            NextCursor = pp.NextCursor
        };
    }
    public async Task<UserAgreementModel> GetUserAgreementByIdAsync(int id, CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        var query = cx.UserAgreements.Where(a => a.Id == id);
        // A missing row comes back as null and is turned into EntityNotFoundException below.
        var entity = await query.FirstOrDefaultAsync(ct);
        if (entity == null)
        {
            throw new EntityNotFoundException(id, typeof(UserAgreementModel));
        }

        return UserAgreementEntityToDTO(entity);
    }

    public async Task<CreateResult> CreateUserAgreementAsync(UserAgreementModelCreate item, CancellationToken ct = default)
    {
        var entity = UserAgreementDTOToEntity(item);
        using (var cx = _dbContextProvider.GetDbNonProxyContext())
        {
            cx.UserAgreements.Add(entity);
            await cx.SaveChangesAsync(ct);
            return new CreateResult { Id = entity.Id };
        }
    }

    public async Task<UpdateResult> UpdateUserAgreementAsync(UserAgreementModelUpdate item, CancellationToken ct = default)
    {
        var entity = UserAgreementDTOToEntity(item);
        using (var cx = _dbContextProvider.GetDbNonProxyContext())
        {
            // The stored row is loaded and then detached, so the context does not track two
            // instances with the same key when the rebuilt entity is attached. Marking the new
            // entity Modified writes every mapped column from the model, including Options rebuilt
            // from the two booleans.
            cx.Entry(await cx.DemandFindAsync<UserAgreement, UserAgreementModel>(item.Id, ct)).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
            cx.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            await cx.SaveChangesAsync(ct);
            return new UpdateResult();
        }
    }

    public async Task<DeleteResult> DeleteUserAgreementAsync(int id, CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        await cx.DemandFindAsync<UserAgreement, UserAgreementModel>(id, ct);
        // A key-only instance marked Deleted lets SaveChanges issue a delete by primary key
        // without materialising the row's other values.
        cx.Entry(new UserAgreement { Id = id }).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;
        await cx.SaveChangesAsync(ct);
        return new DeleteResult();
    }

    public async Task<DeleteResult> ResetUserAgreementStatesAsync(int userAgreementId, CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        // This raw parameterised DELETE bypasses change tracking and removes every user's state
        // row for the agreement. The affected-row count is ignored, so an agreement with no states
        // still returns a DeleteResult.
        await cx.Database.ExecuteSqlRawAsync("DELETE FROM UserAgreementState WHERE UserAgreementId = @UserAgreementId", new[] { new MySqlParameter("UserAgreementId", userAgreementId) }, ct);
        return new DeleteResult();
    }
    public async Task<DeleteResult> ResetUserAgreementUserStatesAsync(int userId, CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        // This works the same way, but it clears all of one user's states across every agreement.
        await cx.Database.ExecuteSqlRawAsync("DELETE FROM UserAgreementState WHERE UserId = @UserId", new[] { new MySqlParameter("UserId", userId) }, ct);
        return new DeleteResult();
    }
}
