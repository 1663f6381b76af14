namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// Id of the event group a base event class stands for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class EventGroupAttribute : Attribute
    {
        public EventGroupAttribute(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }
}
