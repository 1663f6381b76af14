namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// Each value names the stock rule that failed. A StockException carries exactly one of them,
    /// set through its constructor.
    /// </summary>
    public enum StockExceptionErrorCodes
    {
        StockNotEnabled,
        EnableStockOptionNotSet,
        NoStockOption,
        StockProductNotSet,
        NullProductId,
        InvalidStockProductAmount,
        InvalidAmountOfOtherProduct,
        OverflowNotSet,
        OverflowInvalidAmount,
        Error2
    }

    /// <summary>
    /// A stock rule was broken.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.StockException)]
    public class StockException : ErrorCodeExceptionBase<StockExceptionErrorCodes>
    {
        public StockException(StockExceptionErrorCodes errorCode) : base(errorCode)
        {
        }
    }
}
