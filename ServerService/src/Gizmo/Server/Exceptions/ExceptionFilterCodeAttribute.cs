namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// Marks an exception that the web API reports as a bad request with the given code.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ExceptionFilterCodeAttribute : Attribute
    {
        public ExceptionFilterCodeAttribute(ExceptionCode errorCode)
        {
            ErrorCode = errorCode;
        }

        public ExceptionCode ErrorCode { get; }
    }
}
