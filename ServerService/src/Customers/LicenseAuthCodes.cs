/*
 * Result codes numbered from zero in declaration order, so Failure is the default value and
 * Success is one.
 */
namespace Customers;

public enum LicenseAuthCodes
{
    Failure,
    Success,
    InvalidHardwareId,
    DisabledHardwareId,
    DisabledSubscription,
    SubscriptionExpired,
    HardwareIdReserved,
    [Obsolete]
    InternalError,
    AccountDisabled,
}
