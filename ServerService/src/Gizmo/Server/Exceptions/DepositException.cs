namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// Member names become messages, so renaming a member changes what clients see in the error.
    /// </summary>
    public enum DepositExceptionErrorCode
    {
        DepositAmountMustBeGreaterThanZero,
        DepositBalanceTooLow,
        BalanceNotEnough,
        InsufficentFund,
        NotEnoughDeposit,
        NotEnoughDepositAfterUsage,
        NotEnoughToWithdraw,
        NegativeBalanceNotAllowed,
        FullRefundingWouldCauseExcessDebt,
        NothingToProcess,
        PaymentAlreadyVoided
    }

    /// <summary>
    /// A deposit rule was broken.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.DepositException)]
    public class DepositException : ErrorCodeExceptionBase<DepositExceptionErrorCode>
    {
        public DepositException(DepositExceptionErrorCode errorCode) : base(errorCode)
        {
        }
    }
}
