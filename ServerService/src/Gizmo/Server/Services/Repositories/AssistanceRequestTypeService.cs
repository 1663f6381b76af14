/*
 * Serves assistance request types from the database as API models, with paged reads that can be
 * filtered on the soft-delete flag and single reads by id. Each method opens its own non-proxy
 * context from the injected provider and disposes it on return, so no tracked state carries over
 * between calls. Writes never load the row into the change tracker. After an existence lookup they
 * attach a stub holding only the key, flag the columns to write, and save, so only those columns
 * are updated. Deletion is soft: DeleteAsync and UnDeleteAsync only flip IsDeleted.
 */
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ServerService;
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories;

[Register(typeof(IAssistanceRequestTypeService))]
public sealed class AssistanceRequestTypeService : IAssistanceRequestTypeService
{
    readonly ILogger<AssistanceRequestTypeService> _logger;
    readonly IGizmoDbContextProviderConcrete _dbContextProvider;
    /// <summary>
    /// Shared entity-to-model projection used by both GetAsync overloads. It copies IsDeleted as
    /// well, so soft-deleted rows stay visible to callers that ask for them.
    /// </summary>
    readonly Func<AssistanceRequestType, AssistanceRequestTypeModel> _mapFunc = t => new AssistanceRequestTypeModel()
    {
        DisplayOrder = t.DisplayOrder,
        Id = t.Id,
        IsDeleted = t.IsDeleted,
        Title = t.Title
    };

    public AssistanceRequestTypeService(IGizmoDbContextProviderConcrete dbContextProvider,
        ILogger<AssistanceRequestTypeService> logger)
    {
        _dbContextProvider = dbContextProvider;
        _logger = logger;
    }

    public async Task<PagedList<AssistanceRequestTypeModel>> GetAsync(AssistanceRequestTypeFilter filter,
        CancellationToken cancellationToken = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        var query = cx.AssistanceRequestTypes.AsNoTracking().AsQueryable();
        // A null IsDeleted leaves the query unfiltered and returns deleted and live rows alike;
        // true keeps only deleted rows, and false keeps only live ones.
        if (filter.IsDeleted.HasValue)
        {
            if (filter.IsDeleted.Value)
                query = query.Where(x => x.IsDeleted);
            else
                query = query.Where(x => !x.IsDeleted);
        }
        var paged = await query.PaginateAsync<AssistanceRequestType, AssistanceRequestTypeModel>(filter, cancellationToken);
        // Mapping runs in memory after paging, and both cursors are copied across so the caller
        // can request neighbouring pages.
        return new PagedList<AssistanceRequestTypeModel>(paged.Data.Select(e => _mapFunc(e))) { NextCursor = paged.NextCursor, PrevCursor = paged.PrevCursor };
    }

    public async Task<AssistanceRequestTypeModel> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        var entity = await cx.DemandFindEntityAsync<AssistanceRequestType, AssistanceRequestTypeModel>(id, cancellationToken);
        return _mapFunc(entity);
    }

    public async Task<CreateResult> CreateAsync(AssistanceRequestTypeModelCreate createModel, CancellationToken cancellationToken = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        // IsDeleted is not set here, so a new type starts with the entity's default value for that
        // flag.
        var entity = new AssistanceRequestType() { Title = createModel.Title, DisplayOrder = createModel.DisplayOrder };
        cx.AssistanceRequestTypes.Add(entity);
        await cx.SaveChangesAsync(cancellationToken);

        // Id is read after the save, once the database-generated key has been written back to the
        // entity.
        return new CreateResult() { Id = entity.Id };
    }

    public async Task<UpdateResult> UpdateAsync(AssistanceRequestTypeModelUpdate updateModel, CancellationToken cancellationToken = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        // The returned entity is discarded; this lookup serves only as a check on the id before
        // the stub below is attached.
        await cx.DemandFindAsync<AssistanceRequestType, AssistanceRequestTypeModel>(updateModel.Id, cancellationToken);
        cx.ChangeTracker.AutoDetectChangesEnabled = false;

        // The stub holds only the key. Attach puts it in the Unchanged state, and the IsModified
        // flags below make the save write exactly Title, DisplayOrder and IsDeleted, without
        // reading the row first.
        var entity = new AssistanceRequestType { Id = updateModel.Id };
        cx.AssistanceRequestTypes.Attach(entity);

        entity.Title = updateModel.Title;
        cx.Entry(entity).Property(x => x.Title).IsModified = true;
        entity.DisplayOrder = updateModel.DisplayOrder;
        cx.Entry(entity).Property(x => x.DisplayOrder).IsModified = true;
        entity.IsDeleted = updateModel.IsDeleted;
        cx.Entry(entity).Property(x => x.IsDeleted).IsModified = true;

        await cx.SaveChangesAsync(cancellationToken);
        return UpdateResult.Default;
    }

    public async Task<DeleteResult> DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        await cx.DemandFindAsync<AssistanceRequestType, AssistanceRequestTypeModel>(id, cancellationToken);
        // With auto-detection off, SaveChangesAsync does not scan for changes by itself. That is
        // why DetectChanges is called explicitly before saving. The IsModified flag has already
        // marked IsDeleted as the only column to write.
        cx.ChangeTracker.AutoDetectChangesEnabled = false;

        // Only IsDeleted is flagged, so the stub's other properties, still at their default
        // values, are not written.
        var entity = new AssistanceRequestType { Id = id, IsDeleted = true };
        cx.AssistanceRequestTypes.Attach(entity);

        cx.Entry(entity).Property(x => x.IsDeleted).IsModified = true;

        cx.ChangeTracker.DetectChanges();
        await cx.SaveChangesAsync(cancellationToken);

        return DeleteResult.Default;
    }

    public async Task<UpdateResult> UnDeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();
        await cx.DemandFindAsync<AssistanceRequestType, AssistanceRequestTypeModel>(id, cancellationToken);
        cx.ChangeTracker.AutoDetectChangesEnabled = false;

        var entity = new AssistanceRequestType { Id = id, IsDeleted = false };
        cx.AssistanceRequestTypes.Attach(entity);

        cx.Entry(entity).Property(x => x.IsDeleted).IsModified = true;

        cx.ChangeTracker.DetectChanges();
        await cx.SaveChangesAsync(cancellationToken);

        return UpdateResult.Default;
    }
}
