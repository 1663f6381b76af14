/*
 * Contract for writing API event messages, for getting or creating a channel reader per unique id
 * (full channels drop the oldest item by default), and for removing that reader.
 */
using System.Threading.Channels;
using Gizmo.Web.Api.Messaging;

namespace Gizmo.Server.Services;

public interface IRealTimeEventsService
{
    ValueTask WriteAsync(IAPIEventMessage eventMessage, CancellationToken cancellationToken = default);

    ChannelReader<IAPIEventMessage> GetOrCreateReader(string uniqueId, BoundedChannelFullMode channelFullMode = BoundedChannelFullMode.DropOldest);

    bool TryRemoveReader(string uniqueId);
}
