namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// Member names become messages, so renaming any member changes the text clients receive.
    /// </summary>
    public enum OrderStatusExceptionErrorCode
    {
        AlreadyAccepted,
        AlreadyCancelled,
        AlreadyCompleted,
        AlreadyDelivered,
        AlreadyInvoiced,
        Injected,
        OperationNotPermittedOnDeletedOrder,
        OrderCanceledCannotDeliver,
        OrderCannotDeliverNotAccepted,
        OrderDualState,
        STATUS_CANCELED,
        STATUS_DELIVERED
    }

    /// <summary>
    /// The order is not in the state the operation needs.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.OrderStatusException)]
    public class OrderStatusException : ErrorCodeExceptionBase<OrderStatusExceptionErrorCode>
    {
        public OrderStatusException(OrderStatusExceptionErrorCode errorCode) : base(errorCode)
        {
        }
    }
}
