/*
 * An MVC exception filter that can also be applied as an attribute.
 */
using System;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Gizmo.Web.Api.APIHelpers
{
    public partial class GlobalExceptionFilter : Attribute, IExceptionFilter
    {
        /// <summary>
        /// Answers an unhandled exception with a 500 error response carrying its message.
        /// </summary>
        public void OnException(ExceptionContext context)
        {
            context.Result = new ObjectResult(WebApiErrorResponse.Create(StatusCodes.Status500InternalServerError, context.Exception.Message))
            {
                StatusCode = StatusCodes.Status500InternalServerError
            };
            // Marking the exception handled stops it from propagating further, so the 500 result
            // set above is what the client receives.
            context.ExceptionHandled = true;
        }
    }
}
