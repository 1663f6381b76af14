using Gizmo.Server.Services;
using Gizmo.Web.Api.Messaging;
using MessagePack;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Web;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    /// <summary>
    /// Server-Side Event endpoints for subscribing to Gizmo event channels
    /// </summary>
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class EventsController : SecuredApiControllerBase
    {
        /// <summary>
        /// Holds the named channel readers shared across requests, so a channel outlives any single
        /// HTTP call.
        /// </summary>
        private readonly RealTimeEventsService _eventsService;
        /// <summary>
        /// Turns Name and ExtendedDescription attributes into localized text for the metadata
        /// endpoint.
        /// </summary>
        private readonly IAssemblyResourcesLocalizationService _resourceLocalizationService;

        /// <summary>
        /// Injected directly instead of through the server service, because this controller derives
        /// from SecuredApiControllerBase.
        /// </summary>
        public EventsController(RealTimeEventsService eventsService, IAssemblyResourcesLocalizationService resourceLocalizationService)
        {
            _eventsService = eventsService;
            _resourceLocalizationService = resourceLocalizationService;
        }

        /// <summary>
        /// Receive event messages of the last channel from the last request.
        /// If the filter parameter is provided, then the messages will be filtered
        /// based on their event IDs.
        /// </summary>
        /// <param name="uniqueChannelName">A globally unique bot per each integration identifier (guid). Persistent between program 
        /// restarts. Used for creating persistent event channels.</param>
        /// <param name="filter">The event IDs to accept in the response object</param>
        /// <param name="cancellationToken">Provided automatically by .NET request pipeline</param>
        [Route("channel/{uniqueChannelName}")]
        [HttpGet]
        public async Task<IActionResult> EventsChannelGetOrCreate([FromRoute, Required] string uniqueChannelName, [FromQuery] IEnumerable<int> filter, CancellationToken cancellationToken)
        {
            // Any exception, including cancellation from a client disconnect, is caught, and the
            // action returns an empty 200 OK instead of an error.
            try
            {
                // Repeated calls with the same name reuse one channel, so messages that arrive
                // between polls are buffered. When the channel is full, the oldest messages are
                // dropped first.
                var reader = _eventsService.GetOrCreateReader(uniqueChannelName, BoundedChannelFullMode.DropOldest);

                IAPIEventMessage? eventMessage;
                UnionAttribute? messageUnion;

                // ensure that messages match the filter if one is specified
                do
                {
                    // Waits until a message is available or the request is cancelled. Each message
                    // read is consumed, even one the filter later skips.
                    eventMessage = await reader.ReadAsync(cancellationToken);

                    // If no filter is specified, the first message read is returned.
                    // Otherwise messages are read until one whose event ID is in the filter is found.
                    if (filter == null || !filter.Any())
                    {
                        // no filter specified, skip evaluating 'messageUnion'
                        break;
                    }
                    // The event ID is the key of the Union attribute on IAPIEventMessage whose
                    // SubType matches this message's runtime type.
                    var messageType = eventMessage.GetType();
                    // If no union entry matches, messageUnion stays null and the loop keeps
                    // reading, so unregistered message types are never returned when a filter is
                    // set.
                    messageUnion = typeof(IAPIEventMessage)
                        .GetCustomAttributes<UnionAttribute>()
                        .Where(union => union.SubType == messageType)
                        .FirstOrDefault();

                } while (!(messageUnion != null && filter.Where(id => id == messageUnion.Key).Any()));

                // Only one message is returned per request; callers poll again to receive the next
                // one.
                return Ok(eventMessage);
            }
            catch
            {
                return Ok();
            }
        }

        ///<summary>
        /// Disposes of the event channel associate with the specified globally unique id.
        /// </summary>
        /// <param name="uniqueChannelName">A globally unique bot per each integration identifier (guid). Persistent between program 
        /// restarts. Used for creating persistent event channels.</param>
        /// <returns>True if the channel existed and was removed, otherwise false</returns>
        [Route("channel/{uniqueChannelName}")]
        [HttpDelete]
        public bool EventChannelDelete([Required] string uniqueChannelName)
        {
            // Returns false when no channel with that name exists.
            return _eventsService.TryRemoveReader(uniqueChannelName);
        }

        /// <summary>
        /// Receive events for a specific clients identified by the connectionId.
        /// </summary>
        /// <param name="connectionId">An id used to identify the type of event channel.</param>
        /// <param name="cancellationToken">Provided automatically by .NET request pipeline</param>
        [Route("entity")]
        [HttpGet]
        public async Task<IActionResult> EntityChannelGetOrCreate([FromQuery, Required] string connectionId, [FromQuery] IEnumerable<string> filter, CancellationToken cancellationToken)
        {
            // A failure, including cancellation, yields an empty 200 OK, the same as the named
            // channel endpoint.
            try
            {
                // Uses the same reader store as the named channels, so a connectionId equal to a
                // channel name shares one queue with it.
                var reader = _eventsService.GetOrCreateReader(connectionId, BoundedChannelFullMode.DropOldest);

                IAPIEventMessage? eventMessage;

                EntityChangeEventMessage? changeEvent;

                do
                {
                    eventMessage = await reader.ReadAsync(cancellationToken);

                    // Anything that is not an EntityChangeEventMessage is read and then discarded.
                    changeEvent = eventMessage as EntityChangeEventMessage;
                } while (!(changeEvent != null && (filter == null || !filter.Any() || filter.Contains(changeEvent.EntityType, StringComparer.OrdinalIgnoreCase))));

                // Entity types are matched ignoring case; an empty or missing filter accepts every
                // entity change.
                return Ok(changeEvent);

            }
            catch
            {
                return Ok();
            }
        }

        /// <summary>
        /// Dispose of the entity channel associated with the specified connection id
        /// </summary>
        /// <param name="connectionId">An id used to identify the type of event channel and dispose of it</param>
        [Route("entity")]
        [HttpDelete]
        public bool EntityChannelDelete([Required] string connectionId)
        {
            // Returns false when no reader exists for the connection id.
            return _eventsService.TryRemoveReader(connectionId);
        }

        /// <summary>
        /// Gets a list of all event messages
        /// </summary>
        [HttpGet]
        [Route("metadata")]
        public IEnumerable<EventGroupMetadata> EventMetadata()
        {
            // Scans the assembly containing EventGroupMetadata; event types defined elsewhere are
            // not listed. ToList forces the lazy iterator to run before the response is
            // serialized.
            return GetEventMessageMetadata(typeof(EventGroupMetadata).Assembly).ToList();
        }

        /// <summary>
        /// Builds the catalogue: each event's union key becomes its EventId, and events are grouped
        /// by the base class of their union subtype.
        /// </summary>
        private IEnumerable<EventGroupMetadata> GetEventMessageMetadata(Assembly assembly)
        {

            // Get all event message types
            var eventMessageTypes = assembly.GetTypes()
                .Where(t => t.GetInterfaces().Any(ifc => ifc == typeof(IEventMessage)));

            // Collect union attributes from each message type
            var eventUnions = eventMessageTypes
                .SelectMany(type => type.GetCustomAttributes<UnionAttribute>())
                .ToList();

            // Group message types based type of derived type, this is how the Group & Event relationship is defined.
            var eventsGroupedByBase = eventUnions.GroupBy(union => union.SubType.BaseType);

            // Each group's key is the shared base class of its subtypes; that class supplies the
            // group's name, description and id.
            foreach (var eventGroup in eventsGroupedByBase)
            {
                var baseType = eventGroup.Key;

                // A null base type, or one marked HideMetadata, drops the entire group. Events
                // marked HideMetadata are filtered out individually below.
                if (baseType != null && baseType.GetCustomAttribute<HideMetadataAttribute>() == null)
                {
                    // The false argument reads only attributes declared directly on the type, so a
                    // name is never inherited from an ancestor class.
                    var eventGroupName = baseType.GetCustomAttribute<NameAttribute>(false);
                    var eventGroupDescription = baseType.GetCustomAttribute<ExtendedDescriptionAttribute>(false);


                    // GroupId falls back to 0 when the base type has no EventGroup attribute.
                    yield return new EventGroupMetadata()
                    {
                        GroupName = _resourceLocalizationService.GetLocalizedStringValue(baseType, eventGroupName),
                        Description = _resourceLocalizationService.GetLocalizedStringValue(baseType, eventGroupDescription),
                        Type = baseType.GetShortTypeName(),
                        GroupId = baseType.GetCustomAttribute<EventGroupAttribute>()?.Id ?? 0,
                        Events = eventGroup.Where(ev => ev.SubType.GetCustomAttribute<HideMetadataAttribute>() == null).Select(ev =>
                        {
                            // Reads only attributes declared on the subtype itself, as for the
                            // group.
                            var eventName = ev.SubType.GetCustomAttribute<NameAttribute>(false);
                            var eventDescription = ev.SubType.GetCustomAttribute<ExtendedDescriptionAttribute>(false);

                            return new EventMetadata()
                            {
                                Name = _resourceLocalizationService.GetLocalizedStringValue(ev.SubType, eventName),
                                Description = _resourceLocalizationService.GetLocalizedStringValue(ev.SubType, eventDescription),
                                Type = ev.SubType.GetShortTypeName(),
                                EventId = ev.Key
                            };
                        }).ToList()
                    };
                }
            }
        }
    }
}
