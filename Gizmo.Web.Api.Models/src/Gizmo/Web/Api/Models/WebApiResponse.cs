namespace Gizmo.Web.Api.Models;

public class WebApiResponse<T> : WebApiResponseBase
{
    /// <summary>
    /// The status code is not checked against the result, so any pair is accepted.
    /// </summary>
    public WebApiResponse(T result, int httpStatusCode)
    {
        Result = result;
        HttpStatusCode = httpStatusCode;
    }

    public T Result { get; set; }
}
