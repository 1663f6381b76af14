namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// Member names become the exception message; renaming a member changes the text clients
    /// receive.
    /// </summary>
    public enum ReservationExceptionErrorCode
    {
        InvalidDateRange,
        StartTimeGreaterThanEndTime,
        InvalidState,
        InvalidStatus,
        ReservationNotOpen,
        ReservationIsClosed,
        ReservationStatusNotMatch,
        AlreadyStarted,
        HostAlreadyReserved,
        HostAlreadyUsed,
        HostExistsInReservation,
        HostNotPresent,
        UserAlreadyAdded,
        UserIsNotOnReservation
    }

    /// <summary>
    /// A reservation rule was broken.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.HostReservationException)]
    public class HostReservationException : ErrorCodeExceptionBase<ReservationExceptionErrorCode>
    {
        public HostReservationException(ReservationExceptionErrorCode errorCode) : base(errorCode)
        {
        }
    }
}
