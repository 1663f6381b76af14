/*
 * Reads, creates and changes the status of assistance requests in the database, and publishes a
 * real-time event after each successful write. Each method opens its own non-proxy context from
 * the provider and disposes it on return, so calls share no tracked entities; the only shared
 * member is the read-only mapping delegate. Both create paths insert rows as Pending, and reject,
 * accept and cancel each require a Pending row before writing the new status. Events are written
 * only after SaveChangesAsync returns, so a failed save sends nothing, while a failed event write
 * happens after the row is already stored.
 */
using ServerService;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Shared;
using Gizmo.Web.Api.Messaging;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace Gizmo.Server.Services.Repositories
{
    [Register<IAssistanceRequestService>]
    public sealed class AssistanceRequestService : IAssistanceRequestService
    {
        private readonly ILogger<AssistanceRequestService> _logger;
        /// <summary>
        /// Every method gets a fresh context from this provider inside a using, so no context
        /// outlives a single call.
        /// </summary>
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        private readonly IRealTimeEventsService _realTimeEventsService;

        /// <summary>
        /// A plain delegate rather than an expression, so it cannot be translated into SQL; both
        /// read methods apply it in memory to entities already loaded.
        /// </summary>
        private readonly Func<AssistanceRequest, AssistanceRequestModel> _mapFunc = t => new AssistanceRequestModel
        {
            HostId = t.HostId,
            Id = t.Id,
            Note = t.Note,
            Status = t.Status,
            UserId = t.UserId,
            AssistanceRequestTypeId = t.AssistanceRequestTypeId,
            CreatedTime = t.CreatedTime,
        };

        public AssistanceRequestService(IGizmoDbContextProviderConcrete dbContextProvider, IRealTimeEventsService realTimeEventsService, ILogger<AssistanceRequestService> logger)
        {
            _dbContextProvider = dbContextProvider;
            _realTimeEventsService = realTimeEventsService;
            _logger = logger;
        }

        public async Task<PagedList<AssistanceRequestModel>> GetAsync(AssistanceRequestFilter filter, CancellationToken cancellationToken = default)
        {
            using var cx = _dbContextProvider.GetDbNonProxyContext();

            var result = cx.AssistanceRequests.AsNoTracking().AsQueryable();

            // Null filter fields add no predicate. For example, UserId 5 with Status null only
            // keeps rows whose UserId is 5, across every status.
            if (filter.UserId is not null) result = result.Where(a => a.UserId == filter.UserId);
            if (filter.Status is not null)
            {
                // The value is copied into a non-nullable local, so the query compares against a
                // plain status value instead of the nullable filter property.
                var entityStatus = filter.Status.Value;
                result = result.Where(a => a.Status == entityStatus);
            }

            var data = await result.PaginateAsync(filter, cancellationToken);

            // The mapping runs over the page that PaginateAsync has already fetched, and the
            // cursors are copied unchanged so the caller can ask for the neighbouring pages.
            return new PagedList<AssistanceRequestModel>(data.Data.Select(e => _mapFunc(e)))
            {
                NextCursor = data.NextCursor,
                PrevCursor = data.PrevCursor
            };
        }

        public async Task<AssistanceRequestModel?> GetAsync(int id, CancellationToken cancellationToken = default)
        {
            using var cx = _dbContextProvider.GetDbNonProxyContext();

            // The found entity is mapped directly; the mapper is given no null check of its own.
            var entity = await cx.DemandFindEntityAsync<AssistanceRequest, AssistanceRequestModel>(id, cancellationToken);

            return _mapFunc(entity);
        }

        public async Task<CreateResult> CreateAsync(AssistanceRequestModelCreate createModel, CancellationToken cancellationToken = default)
        {
            using var cx = _dbContextProvider.GetDbNonProxyContext();

            var entity = new AssistanceRequest
            {
                AssistanceRequestTypeId = createModel.AssistanceRequestTypeId,
                HostId = createModel.HostId,
                UserId = createModel.UserId,
                Note = createModel.Note,
                Status = AssistanceRequestStatus.Pending,

            };

            cx.AssistanceRequests.Add(entity);
            // The event and the result read entity.Id and entity.CreatedTime, so they are only
            // taken after the save has written the row.
            await cx.SaveChangesAsync(cancellationToken);

            await _realTimeEventsService.WriteAsync(new AssistanceRequestCreatedMessage
            {
                AssistanceRequestId = entity.Id,
                AssistanceRequestTypeId = entity.AssistanceRequestTypeId,
                HostId = entity.HostId,
                UserId = entity.UserId,
                Time = entity.CreatedTime
            }, cancellationToken);

            return new CreateResult
            {
                Id = entity.Id
            };
        }

        public async Task<CreateResult> CreateAsync(int userId, AssistanceRequestModelUserCreate createModel, CancellationToken cancellationToken = default)
        {
            using var cx = _dbContextProvider.GetDbNonProxyContext();

            // user holds the HostId of a LOGGED session for this user, cast to int? so that "no
            // session" comes back as null rather than 0. With no ordering, any matching session
            // may be chosen if there are several.
            var user = await cx.Sessions.Where(x => x.State == Constants.State.UserSessionState.LOGGED).Where(x => x.UserId == userId).Select(x => (int?)x.HostId).FirstOrDefaultAsync(cancellationToken);

            if (user is null) throw new AssistanceRequestException(AssistanceRequestErrorCode.UserHasNoIssuedSession);

            // A user may hold at most one Pending request; a second attempt throws before anything
            // is inserted.
            var any = await cx.AssistanceRequests.Where(x => x.UserId == userId && x.Status == AssistanceRequestStatus.Pending).AnyAsync(cancellationToken);

            if (any)
            {
                throw new AssistanceRequestException(AssistanceRequestErrorCode.PendingAssistanceRequestIsExists);
            }

            // Unlike the other create path, the host comes from the user's logged session, not
            // from the caller.
            var entity = new AssistanceRequest
            {
                UserId = userId,
                HostId = user.Value,
                AssistanceRequestTypeId = createModel.AssistanceRequestTypeId,
                Note = createModel.Note,
                Status = AssistanceRequestStatus.Pending,
            };

            cx.AssistanceRequests.Add(entity);
            await cx.SaveChangesAsync(cancellationToken);

            await _realTimeEventsService.WriteAsync(new AssistanceRequestCreatedMessage
            {
                AssistanceRequestId = entity.Id,
                AssistanceRequestTypeId = entity.AssistanceRequestTypeId,
                HostId = entity.HostId,
                UserId = entity.UserId,
                Time = entity.CreatedTime
            }, cancellationToken);

            // This path returns CreateResult.Default rather than a result carrying the new Id.
            return CreateResult.Default;
        }

        public async Task<UpdateResult> RejectAsync(int id, CancellationToken cancellationToken = default)
        {
            using var cx = _dbContextProvider.GetDbNonProxyContext();

            var entity = await cx.DemandFindEntityAsync<AssistanceRequest, AssistanceRequestModel>(id, cancellationToken);

            // Only a Pending request can change status here. For example, a request that is
            // already Accepted throws, and then nothing is saved and no event is sent.
            var status = entity.Status;

            if (status != AssistanceRequestStatus.Pending) throw new AssistanceRequestException(AssistanceRequestErrorCode.InvalidAssistanceRequestRejectStatus);

            entity.Status = AssistanceRequestStatus.Rejected;

            // Status is flagged as modified explicitly, so SaveChangesAsync includes it in the
            // update even if change tracking would not pick up the assignment by itself.
            cx.Entry(entity).Property(x => x.Status).IsModified = true;

            await cx.SaveChangesAsync(cancellationToken);

            await _realTimeEventsService.WriteAsync(new AssistanceRequestStatusChangeEventMessage
            {
                AssistanceRequestId = entity.Id,
                Status = entity.Status,
                UserId = entity.UserId,
                HostId = entity.HostId,
                Time = entity.ModifiedTime!.Value,
            }, cancellationToken);

            return UpdateResult.Default;
        }

        public async Task<UpdateResult> AcceptAsync(int id, CancellationToken cancellationToken = default)
        {
            using var cx = _dbContextProvider.GetDbNonProxyContext();

            var entity = await cx.DemandFindEntityAsync<AssistanceRequest, AssistanceRequestModel>(id, cancellationToken);

            var status = entity.Status;

            // Same Pending-only rule as the reject path, with the same error code.
            if (status != AssistanceRequestStatus.Pending) throw new AssistanceRequestException(AssistanceRequestErrorCode.InvalidAssistanceRequestRejectStatus);

            entity.Status = AssistanceRequestStatus.Accepted;

            cx.Entry(entity).Property(x => x.Status).IsModified = true;

            await cx.SaveChangesAsync(cancellationToken);

            // The event carries the new Accepted status together with the stored user and host, so
            // listeners need no extra lookup.
            await _realTimeEventsService.WriteAsync(new AssistanceRequestStatusChangeEventMessage
            {
                AssistanceRequestId = entity.Id,
                Status = entity.Status,
                UserId = entity.UserId,
                HostId = entity.HostId,
                Time = entity.ModifiedTime!.Value,
            }, cancellationToken);

            return UpdateResult.Default;
        }

        /// <summary>
        /// Finds the user's pending assistance request and marks it as 'Cancelled'.
        /// </summary>
        public async Task<UpdateResult> CancelAsync(int userId, CancellationToken cancellationToken = default)
        {
            using var cx = _dbContextProvider.GetDbNonProxyContext();

            // Only the key and host of the first pending row are fetched; if the user has none,
            // NotFound is thrown.
            var id = await cx.AssistanceRequests
                .Where(x => x.UserId == userId && x.Status == AssistanceRequestStatus.Pending)
                .Select(x => new { x.Id, x.HostId })
                .FirstOrDefaultAsync(cancellationToken);

            if (id is null) throw new AssistanceRequestException(AssistanceRequestErrorCode.NotFound);

            // The stub carries the key, UserId and HostId of the stored row; ModifiedTime is never
            // loaded from the database, so the event below reads it from whatever the attach and
            // save leave on this instance.
            var entity = new AssistanceRequest { Id = id.Id, UserId = userId, HostId = id.HostId };

            // Automatic change detection is switched off, so attaching the stub does not compare
            // its default property values against anything.
            cx.ChangeTracker.AutoDetectChangesEnabled = false;

            // Attach tracks the stub as Unchanged, so columns the stub leaves at their defaults,
            // such as Note and the request type, are not written.
            cx.AssistanceRequests.Attach(entity);

            entity.Status = AssistanceRequestStatus.Cancelled;

            // Only Status is marked modified, so the generated update sets that one column on the
            // row found above.
            cx.Entry(entity).Property(x => x.Status).IsModified = true;

            // Automatic detection is off, so this explicit call is the step that brings the
            // pending change into the tracker before the save.
            cx.ChangeTracker.DetectChanges();

            await cx.SaveChangesAsync(cancellationToken);

            await _realTimeEventsService.WriteAsync(new AssistanceRequestStatusChangeEventMessage
            {
                AssistanceRequestId = entity.Id,
                Status = entity.Status,
                UserId = entity.UserId,
                HostId = entity.HostId,
                Time = entity.ModifiedTime!.Value,
            }, cancellationToken);

            return UpdateResult.Default;
        }

        public async Task<bool> GetPendingAnyAsync(int userId, CancellationToken cancellationToken)
        {
            using var cx = _dbContextProvider.GetDbNonProxyContext();

            // The same Pending-and-user predicate that the user create path uses for its duplicate
            // check, so it reports whether that create would be refused for an existing pending
            // request.
            return await cx.AssistanceRequests.Where(x => x.UserId == userId && x.Status == AssistanceRequestStatus.Pending).AnyAsync(cancellationToken);
        }
    }
}
