/*
 * Adds GlobalExceptionMiddleWare to an application's pipeline; it wraps only middleware registered
 * after it, and a null builder throws ArgumentNullException.
 */
using System;
using Microsoft.AspNetCore.Builder;

namespace Gizmo.Server.Web.MiddleWare
{
    public static class GlobalExceptionMiddleWareExtension
    {
        public static IApplicationBuilder UseGlobalExceptionMiddleWare(this IApplicationBuilder builder)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            return builder.UseMiddleware<GlobalExceptionMiddleWare>();
        }
    }
}
