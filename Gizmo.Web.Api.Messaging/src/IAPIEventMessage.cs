using MessagePack;

namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// An event the server publishes to its event channels and to the client program; the union key
    /// of each event is its event id.
    /// </summary>
    [Union(1, typeof(EntityChangeEventMessage))]
    [Union(2, typeof(AssistanceRequestCreatedMessage))]
    [Union(3, typeof(AssistanceRequestStatusChangeEventMessage))]
    [Union(4, typeof(PaymentIntentCreatedEventMessage))]
    [Union(5, typeof(PaymentIntentCompletedEventMessage))]
    [Union(6, typeof(ShiftStartedEventMessage))]
    [Union(7, typeof(ShiftEndedEventMessage))]
    [Union(8, typeof(ShiftLockedEventMessage))]
    [Union(9, typeof(ShiftUnlockedEventMessage))]
    [Union(10, typeof(UserEnabledChangedEventMessage))]
    public interface IAPIEventMessage : IEventMessage
    {
    }
}
