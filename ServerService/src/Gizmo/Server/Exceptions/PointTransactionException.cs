namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// Member names become messages, so renaming a member changes what clients receive.
    /// </summary>
    public enum PointTransactionExceptionErrorCode
    {
        AmountMustBeNonNegative,
        CantConsumePointsToGuest,
        IncufficentBalance,
        InsufficentPointsBalance,
        NotEnoughPoints
    }

    /// <summary>
    /// A points transaction rule was broken.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.PointTransactionException)]
    public class PointTransactionException : ErrorCodeExceptionBase<PointTransactionExceptionErrorCode>
    {
        public PointTransactionException(PointTransactionExceptionErrorCode errorCode) : base(errorCode)
        {
        }
    }
}
