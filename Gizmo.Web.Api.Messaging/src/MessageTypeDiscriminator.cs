namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// Which of a message descriptor's parts a message is.
    /// </summary>
    public enum MessageTypeDiscriminator
    {
        Event = 0,
        Command = 1,
        Control = 2,
    }
}
