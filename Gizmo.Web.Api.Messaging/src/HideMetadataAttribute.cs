namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// Leaves an event, or a whole event group, out of the published event catalogue.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class HideMetadataAttribute : Attribute
    {
    }
}
