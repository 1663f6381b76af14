namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// Events about an operator's cash-register shift.
    /// </summary>
    [EventGroup(4)]
    public abstract class ShiftEventMessageBase : IAPIEventMessage
    {
        public int ShiftId { get; set; }

        public int OperatorId { get; set; }
    }
}
