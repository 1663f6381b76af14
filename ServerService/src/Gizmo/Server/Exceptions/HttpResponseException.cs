using System.Net;

namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// Ends a web request with the given HTTP status code and message.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.HttpResponseException)]
    public class HttpResponseException : ErrorCodeExceptionBase<HttpStatusCode>
    {
        public HttpResponseException(HttpStatusCode statusCode, string message) : base(message, statusCode)
        {
        }
    }
}
