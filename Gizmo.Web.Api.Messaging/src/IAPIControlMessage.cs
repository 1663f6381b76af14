namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// A control message of the web API.
    /// </summary>
    public interface IAPIControlMessage
    {
    }
}
