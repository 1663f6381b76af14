namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// A command message of the web API.
    /// </summary>
    public interface IAPICommandMessage : ICommandMessage
    {
    }
}
