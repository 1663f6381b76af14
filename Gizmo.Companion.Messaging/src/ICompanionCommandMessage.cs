using Gizmo.Web.Api.Messaging;

namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// A command the server sends to the companion program, or the companion's reply.
    /// </summary>
    public interface ICompanionCommandMessage : ICommandMessage
    {
    }
}
