using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Gizmo.Server.Web
{
    /// <summary>
    /// The web request being served on the current flow, for code that is not handed one; null outside a request.
    /// </summary>
    public static class HttpContext
    {
        private static IHttpContextAccessor _httpContextAccessor;

        public static Microsoft.AspNetCore.Http.HttpContext Current => _httpContextAccessor?.HttpContext;

        internal static void Configure(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }
    }

    public static class StaticHttpContextExtensions
    {
        public static void AddHttpContextAccessor(IServiceCollection services)
        {
            services.AddHttpContextAccessor();
        }

        /// <summary>
        /// Makes <see cref="HttpContext.Current"/> read the application's <see cref="IHttpContextAccessor"/>.
        /// </summary>
        public static IApplicationBuilder UseStaticHttpContext(this IApplicationBuilder app)
        {
            HttpContext.Configure(app.ApplicationServices.GetRequiredService<IHttpContextAccessor>());
            return app;
        }
    }

    /// <summary>
    /// The application's services, for code that is not handed a service provider.
    /// </summary>
    public static class HttpAppServicesContext
    {
        public static IServiceProvider Services { get; private set; }

        public static void AddSerivceAccessor(IServiceCollection services)
        {
            services.AddHttpContextAccessor();
        }

        public static IApplicationBuilder AddAppAccessor(this IApplicationBuilder app)
        {
            Services = app.ApplicationServices;
            return app;
        }
    }
}
