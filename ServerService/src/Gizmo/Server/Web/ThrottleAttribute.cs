using System.Collections.Concurrent;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Gizmo.Server.Web
{
    /// <summary>
    /// Refuses with 429 a call of the action from the same remote address made less than <see cref="Seconds"/> after the last one it let through.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ThrottleAttribute : ActionFilterAttribute
    {
        private static readonly ConcurrentDictionary<string, DateTime> LAST_CALLS = new ConcurrentDictionary<string, DateTime>();

        public int Seconds { get; set; }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var key = $"{context.ActionDescriptor.Id}|{context.HttpContext.Connection.RemoteIpAddress}";
            var now = DateTime.UtcNow;

            if (LAST_CALLS.TryGetValue(key, out var lastCall) && now - lastCall < TimeSpan.FromSeconds(Seconds))
            {
                context.Result = new StatusCodeResult(StatusCodes.Status429TooManyRequests);
                return;
            }

            LAST_CALLS[key] = now;
        }
    }
}
