namespace Gizmo.Web.Api.Models;

public enum OrderFailReason
{
    /// <summary>
    /// Values are implicit from 0. None is 0, the default, and Unknown is 1.
    /// </summary>
    None,
    Unknown,
    InvalidModel,
    InvalidSessionId,
    OrderUserNotfound,
    OrderEnteriesNull,
    OrderingDisabled,
    OrderingNotAllowed,
    InvalidPaymentMethod,
    PreferedPaymentMethodNotFound,
    InsufficientMoney,
    InsufficentDepositBalance,
    InvalidPhysicalItemPrice,
}
