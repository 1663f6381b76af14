namespace Gizmo.Web.Api.Models;

/// <summary>
/// Error envelope: message, exception and error codes and the errors of single properties.
/// </summary>
public class WebApiErrorResponse : WebApiResponseBase
{
    /// <summary>
    /// The status code is fixed here. Every other member starts null.
    /// </summary>
    public WebApiErrorResponse(int httpStatusCode)
    {
        HttpStatusCode = httpStatusCode;
    }

    public string Message { get; set; }

    public Enum ExceptionCode { get; set; }

    public Enum ErrorCode { get; set; }

    public IEnumerable<WebApiErrorBase> Errors { get; set; }

    public static WebApiErrorResponse Create(int httpStatusCode, string message)
    {
        return new WebApiErrorResponse(httpStatusCode) { Message = message };
    }

    public static WebApiErrorResponse CreateBadRequestResponse(Enum exceptionCode, IEnumerable<WebApiErrorBase> errors)
    {
        // Message and ErrorCode stay null, so only the exception code and the errors are set.
        return CreateBadRequestResponse(null, exceptionCode, null, errors);
    }

    public static WebApiErrorResponse CreateBadRequestResponse(string message, Enum exceptionCode, Enum errorCode, IEnumerable<WebApiErrorBase> errors)
    {
        // The status is always 400, whatever codes are passed.
        return new WebApiErrorResponse(400)
        {
            Message = message,
            ExceptionCode = exceptionCode,
            ErrorCode = errorCode,
            Errors = errors
        };
    }
}
