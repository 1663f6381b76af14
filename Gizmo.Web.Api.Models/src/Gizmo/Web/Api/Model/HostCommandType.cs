namespace Gizmo.Web.Api.Model;

public enum HostCommandType
{
    /// <summary>
    /// The only member, value 0, so an unset CommandType reads as Messaging.
    /// </summary>
    Messaging,
}
