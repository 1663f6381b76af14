/*
 * Contract for asynchronously handling one API event message per call.
 */
using Gizmo.Web.Api.Messaging;

namespace Gizmo.Server.Services;

public interface IClientEventMessageProcessorService
{
    ValueTask EventAsync(IAPIEventMessage apiEventMessage);
}
