namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// The caller lacks the right the message names.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.AccessDeniedException)]
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException(string message) : base(message)
        {
        }
    }
}
