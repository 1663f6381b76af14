/*
 * Forwards entity change notifications raised by the static DefaultDbContext.EntityEvent to
 * RealTimeEventsService as EntityChangeEventMessage objects. StartAsync wraps the event in an
 * observable and collects events into 100 ms windows. It flattens each window into one record per
 * entity and writes those records one at a time. StopAsync does nothing; the subscription ends
 * only when the token given to StartAsync is cancelled.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Messaging;

namespace Gizmo.Server.Services;

/// <summary>
/// The purpose of this service is to connect to the internal event system and publish those events to the RealTimeEventsService.
/// </summary>
public sealed class EntityEventMessageGeneratorService : IHostedService
{
    /// <summary>
    /// This is the window length, in milliseconds, used to group entity events before they are
    /// forwarded.
    /// </summary>
    private const int ENTITY_EVENT_BUFFER_TIME = 100;

    private IObservable<System.Reactive.EventPattern<IEntityEventArgs>>? _entityEventObservable;
    private readonly RealTimeEventsService _eventsService;
    private readonly ILogger _logger;

    #region Constructor

    public EntityEventMessageGeneratorService(RealTimeEventsService eventService, ILogger<EntityEventMessageGeneratorService> logger)
    {
        _eventsService = eventService;
        _logger = logger;
    }

    private ILogger Logger => _logger;

    #endregion

    #region IHostedService

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _entityEventObservable = Observable.FromEventPattern<IEntityEventArgs>(
            handler => DefaultDbContext.EntityEvent += handler,
            handler => DefaultDbContext.EntityEvent -= handler
        );

        // Buffer emits on the thread pool every 100 ms even when no events arrived, so empty
        // windows are filtered out. Items in AllItems that are not EntityBase are dropped by
        // OfType.
        _entityEventObservable.Select(e => e.EventArgs)
            .Buffer(TimeSpan.FromMilliseconds(ENTITY_EVENT_BUFFER_TIME), ThreadPoolScheduler.Instance)
            .Where(e => e.Any())
            .Select(e => e.SelectMany(
                ev => ev.AllItems.OfType<EntityBase>().Select(
                    ent => new
                    {
                        EntityId = ent.Id,
                        EntityType = DefaultDbContext.GetObjectType(ev.EntityType),
                        Type = ev.Type
                    })))
				.Subscribe
				(
						e =>
						{
							var messages = e.Select
							(
									ev => new EntityChangeEventMessage
									{
										EntityId = ev.EntityId,
										EntityType = ev.EntityType.Name,
										EventType = ev.Type
									}
							);

							foreach (var message in messages)
							{
								try
								{
									// Each write is waited on synchronously inside the Rx
									// callback, so the messages of a window are sent in order. A
									// cancelled write is ignored silently, and any other failure
									// is logged without stopping the remaining messages.
									_eventsService.WriteAsync(message, cancellationToken).AsTask().GetAwaiter().GetResult();
								}
								catch (OperationCanceledException)
								{
								}
								catch (Exception ex)
								{
									Logger.LogError(ex, "Failed to write generated entity event to event service.");
								}
							}
						},
						cancellationToken
				);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    #endregion
}
