/*
 * Middleware wrapping every later stage of the request pipeline in a try block; any exception it
 * catches is rethrown unchanged, keeping its original stack trace.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Gizmo.Server.Web.MiddleWare
{
    public sealed class GlobalExceptionMiddleWare
    {
        private readonly RequestDelegate _next;

        public GlobalExceptionMiddleWare(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(Microsoft.AspNetCore.Http.HttpContext context)
        {
            try
            {
                await _next(context);
            }
            catch
            {
                throw;
            }
        }

        private Task HandleExceptionAsync(Microsoft.AspNetCore.Http.HttpContext context, System.Exception exception)
        {
            throw exception;
        }
    }
}
