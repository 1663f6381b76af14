namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// NoError is the zero value, so a default code reads as NoError.
    /// </summary>
    public enum ProductExceptionErrorCode
    {
        NoError,
        CannotModifyThisProduct,
        CantChangeThisProperty,
        PRODUCT_CAN_NOT_BE_CHANGED,
        ProductExceptionNotTime,
        BundleCannotContainBundle,
        BundleInnerNotFungible
    }

    /// <summary>
    /// A product rule was broken.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.ProductException)]
    public class ProductException : ErrorCodeExceptionBase<ProductExceptionErrorCode>
    {
        public ProductException(ProductExceptionErrorCode errorCode) : base(errorCode)
        {
        }
    }
}
