using Microsoft.Extensions.Logging;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Reflection;

namespace Gizmo.Server.Web.Api.Controllers.Filters
{
    /// <summary>
    /// API Exception Filter, convert any exception thrown on the API controllers to 400 or 500 JSON error responses.
    /// </summary>
    public sealed class ApiExceptionFilter : ExceptionFilterAttribute
    {
        private readonly ILogger _logger;

        private static readonly Type ERROR_CODE_EXCEPTION_GENERIC_TYPE = typeof(ErrorCodeExceptionBase<>);
        private static readonly string ERROR_PROPERTY_NAME = nameof(ErrorCodeExceptionBase<HttpStatusCode>.ErrorCode);

        private static readonly IEnumerable<WebApiErrorBase> EMPTY_ERRORS = Enumerable.Empty<WebApiErrorBase>();

        private ILogger Logger
        {
            get => _logger;
        }

        /// <param name="logger">The logger to use</param>
        public ApiExceptionFilter(ILogger<ApiExceptionFilter> logger)
        {
            this._logger = logger;
        }

        /// <summary>
        /// Override the exception process and return a BadRequest or Internal Server error with the exception encapsulated in a JSON response.
        /// </summary>
        [SuppressMessage("Style", "IDE0066:Convert switch statement to expression", Justification = "Best visibility in switch expression block.")]
        public override void OnException(ExceptionContext context)
        {
            // Attempt to get the exception code from the ExceptionFilterCodeAttribute attribute.
            var statusCode = HttpStatusCode.BadRequest;

            // Only the top-level exception is inspected; inner exceptions are not unwrapped,
            // except for the SQL cause of a DbUpdateException.
            Exception exception = context.Exception, exceptionToCheck = context.Exception;
            var exceptionType = exceptionToCheck.GetType();
            // Exceptions without the filter attribute get ExceptionCode.None, whose value 0 routes
            // them past the first branch.
            var exceptionCode = exceptionType.GetCustomAttribute<ExceptionFilterCodeAttribute>()?.ErrorCode ?? Gizmo.Server.Exceptions.ExceptionCode.None;
            WebApiErrorResponse errorResponse = default;

            // Exception has a filter code
            if ((int)exceptionCode != default)
            {
                // Try to get message and errors from exception.
                var message = exceptionToCheck.Message;
                IEnumerable<WebApiErrorBase> errors = EMPTY_ERRORS;
                Enum errorCode = default;

                // Validation failures become a single property error; other coded exceptions may
                // contribute a typed error code instead.
                switch (exceptionToCheck)
                {
                    // The exception was thrown because a property of the "sub" request could not satisfy custom conditions.
                    // Send the validation error to end user (specify the property and reason).
                    case InvalidPropertyException invalidPropertyException:
                        {
                            errors = new List<WebApiValidationError>
                            {
                                new WebApiValidationError(invalidPropertyException.PropertyName, invalidPropertyException.Message)
                            };
                            break;
                        }

                    default:
                        {
                            // The exception could contain error codes, get the error code values.
                            // ErrorCode = X
                            if (IsSubclassOfRawGeneric(ERROR_CODE_EXCEPTION_GENERIC_TYPE, exceptionType))
                            {
                                // base type should be ErrorCodeExceptionBase<T>
                                var baseType = exceptionType.BaseType;
                                if (baseType != default)
                                {
                                    var errorCodeProperty = baseType.GetProperty(ERROR_PROPERTY_NAME);
                                    if (errorCodeProperty != default)
                                    {
                                        // A non-null property value that is not an Enum makes this
                                        // cast throw.
                                        errorCode = (Enum)errorCodeProperty.GetValue(exceptionToCheck);
                                    }
                                }
                            }
                            break;
                        }
                }

                // Coded exceptions default to 400; only HttpResponseException overrides the status
                // below.
                errorResponse = WebApiErrorResponse.CreateBadRequestResponse(exceptionToCheck.Message, exceptionCode, errorCode, errors);

                if (exceptionToCheck is HttpResponseException httpResponseException)
                {
                    // Only relevant step for HttpResponseException Set/Define the status code on error response. 
                    statusCode = httpResponseException.ErrorCode;
                    errorResponse.HttpStatusCode = (int)statusCode;
                }
            }
            // The exception is a DbEntityValidationException.
            // Meaning the data received isn't valid, we can still produce a bad request here, but the result won't be as valuable.
            else if (exception is System.ComponentModel.DataAnnotations.ValidationException)
            {
                // Entity validation failures are reported as 500 with a fixed message, so the
                // per-property details are not exposed.
                statusCode = HttpStatusCode.InternalServerError;
                errorResponse = WebApiErrorResponse.Create((int)statusCode, "Request data is not valid, check the data you are passing as parameters.");
            }
            // The exception is an update exception.
            else if (exception is DbUpdateException dbUpdateException)
            {
                // Get SQL Exception
                var sqlException = dbUpdateException.GetBaseException() as MySqlException;

                // Reference constraints, removing a leaf that has a child (non-null foreign key)
                if (sqlException is not null && sqlException.Number == 547)
                {
                    // Only request data containing "Id" can be considered in use.

                    string id = null;
                    // ModelState keys are matched exactly, so a differently cased key such as "id"
                    // adds no identifier to the message.
                    if (context.ModelState.Keys.Where(a => a == "Id").Any())
                    {
                        // The "Unknown" fallback makes the result never null, so when an "Id" key
                        // exists the message always gets a with-id clause.
                        string result = context.ModelState["Id"]?.RawValue?.ToString() ?? "Unknown";
                        if (result is not null)
                        {
                            id = $" with id ({result})";
                        }
                    }

                    statusCode = HttpStatusCode.BadRequest;
                    // With no "Id" key the interpolated id is null and the message reads
                    // "Specified entity  is in use." with two spaces.
                    errorResponse = WebApiErrorResponse.Create((int)statusCode, $"Specified entity {id} is in use.");
                }
                else
                {
                    statusCode = HttpStatusCode.InternalServerError;
                    // The full exception text, including the SQL details, is written to the
                    // log; the response carries a generic message.
                    Logger?.LogError(dbUpdateException, "Request data could not be updated.");
                    errorResponse = WebApiErrorResponse.Create((int)statusCode, "Request data could not be updated, check the data you are passing as parameters.");
                }
            }
            // Anything not matched above, including coded exceptions that produced no response,
            // falls back to 500 with the exception message.
            if (errorResponse is null)
            {
                statusCode = HttpStatusCode.InternalServerError;
                errorResponse = WebApiErrorResponse.Create((int)statusCode, context.Exception.Message);
            }

            // Setting Result marks the exception handled by MVC, so the wrapper filter's result
            // step sees this ObjectResult.
            context.Result = new ObjectResult(errorResponse)
            {
                StatusCode = (int)statusCode
            };

            base.OnException(context);
        }

        private static bool IsSubclassOfRawGeneric(Type generic, Type toCheck)
        {
            while (toCheck != null && toCheck != typeof(object))
            {
                // Closed generic types are reduced to their definition so that, for example, a
                // closed ErrorCodeExceptionBase matches the open form.
                var cur = toCheck.IsGenericType ? toCheck.GetGenericTypeDefinition() : toCheck;
                if (generic == cur)
                {
                    return true;
                }
                toCheck = toCheck.BaseType;
            }
            return false;
        }
    }
}
