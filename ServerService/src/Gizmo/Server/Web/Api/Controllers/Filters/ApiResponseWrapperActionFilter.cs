using Microsoft.Extensions.Logging;
using System.Linq;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Gizmo.Server.Web.Api.Controllers.Filters
{
    public class ApiResponseWrapperActionFilter : ActionFilterAttribute
    {
        private readonly ILogger _logger;

        private ILogger Logger
        {
            get => _logger;
        }

        public ApiResponseWrapperActionFilter(ILogger<ApiResponseWrapperActionFilter> logger)
        {
            this._logger = logger;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // Model state is not valid, a bad request is thrown.
            if (!context.ModelState.IsValid)
            {
                ModelStateDictionary modelState = context.ModelState;
                // Could cause errors about similar names...
                var errors = modelState.Keys.SelectMany(key => modelState[key].Errors.Select(x => new WebApiValidationError(key, x.ErrorMessage))).ToList();

                WebApiErrorResponse error = WebApiErrorResponse.CreateBadRequestResponse((Enum)ExceptionCode.HttpBadRequest, errors);
                // Setting Result short-circuits the action; the result then passes through
                // OnResultExecuting, which rewraps BadRequestObjectResult into the error envelope.
                context.Result = new BadRequestObjectResult(error);
            }
        }

        public override void OnActionExecuted(ActionExecutedContext context)
        {
            base.OnActionExecuted(context);
        }

        public override void OnResultExecuting(ResultExecutingContext context)
        {
            // Skip WebAPIResponse decoration.
            if (context.Result is WebApiResponseBase)
            {
                return;
            }

            // Pick up WebApiError data into supposed response format.
            if (context.Result is BadRequestObjectResult badRequestObjectResult)
            {
                IEnumerable<WebApiValidationErrors> errors = Enumerable.Empty<WebApiValidationErrors>();
                string title = null;

                // Model Binding validation messages.
                if (badRequestObjectResult.Value is ValidationProblemDetails dd)
                {
                    errors = dd.Errors.Select(problem => new WebApiValidationErrors() { PropertyName = problem.Key, Messages = problem.Value });
                    title = dd?.Title;
                }

                var statusCode = badRequestObjectResult.StatusCode ?? 400;

                // An existing WebApiErrorResponse payload, such as the error built in
                // OnActionExecuting, is kept as is; any other non-ValidationProblemDetails payload
                // is discarded and only the title and errors from problem details survive.
                WebApiErrorResponse error = badRequestObjectResult.Value as WebApiErrorResponse
                    ?? WebApiErrorResponse.CreateBadRequestResponse(title, (Enum)ExceptionCode.HttpBadRequest, null, errors);

                context.Result = new ObjectResult(error)
                {
                    StatusCode = statusCode
                };
            }
            else if (context.Result is ObjectResult res)
            {
                // Cast the actual result value (usually a DTO) to a WebApiResponse<T>.
                // Define the same status code as the actual status code. 
                var statusCode = (res.StatusCode ?? 200);
                // Already-formed WebApiErrorResponse values from the exception filter are also
                // ObjectResults and get wrapped a second time inside a success envelope, keeping
                // their status code.
                var newResponse = new WebApiResponse<object>(res.Value, statusCode);
                context.Result = new ObjectResult(newResponse)
                {
                    StatusCode = statusCode
                };
            }
            else if (context.Result is EmptyResult)
            {
                // Void actions yield EmptyResult, which becomes a 200 envelope with a null value.
                context.Result = new ObjectResult(new WebApiResponse<object>(null, 200))
                {
                    StatusCode = 200
                };
            }
            else if (context.Result is StatusCodeResult statusCodeResult)
            {
                // Use-Case : 404 not found.
                context.Result = new ObjectResult(new WebApiErrorResponse(statusCodeResult.StatusCode))
                {
                    StatusCode = statusCodeResult.StatusCode
                };
            }

            base.OnResultExecuting(context);
        }

        public override void OnResultExecuted(ResultExecutedContext context)
        {
            base.OnResultExecuted(context);
        }
    }
}
