namespace Gizmo.Server.Exceptions
{
    public enum AssetExceptionErrorCode
    {
        Vacant,
        Occupied,
        Malfunctioning
    }

    /// <summary>
    /// The asset is not in the state the operation needs.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.AssetException)]
    public class AssetException : ErrorCodeExceptionBase<AssetExceptionErrorCode>
    {
        public AssetException(AssetExceptionErrorCode errorCode) : base(errorCode)
        {
        }
    }
}
