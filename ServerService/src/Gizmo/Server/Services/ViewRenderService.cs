/*
 * Renders a Razor view to an HTML string outside any real HTTP request. It builds a minimal
 * request context on the application's service provider, looks the view up first as a path and
 * then by name, renders it with the given model into a StringWriter, and returns the result with a
 * UTF-8 meta charset tag in front.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;

namespace Gizmo.Server.Services
{
    [Register(typeof(IViewRenderService))]
    public sealed class ViewRenderService : IViewRenderService
    {
        private readonly IRazorViewEngine _razorViewEngine;
        private readonly ITempDataProvider _tempDataProvider;
        private readonly IServiceProvider _serviceProvider;

        public ViewRenderService(
            IRazorViewEngine razorViewEngine,
            ITempDataProvider tempDataProvider,
            IServiceProvider serviceProvider
            )
        {
            _razorViewEngine = razorViewEngine;
            _tempDataProvider = tempDataProvider;
            _serviceProvider = serviceProvider;
        }

        public async Task<string> RenderToStringAsync(string viewName, object? model)
        {
            // A synthetic context whose RequestServices is the application's provider, so the view
            // can resolve services without a live request. The route data and action descriptor
            // are empty.
            HttpContext httpContext = new DefaultHttpContext { RequestServices = _serviceProvider };
            ActionContext actionContext = new ActionContext(httpContext, new RouteData(), new ActionDescriptor());

            using (StringWriter sw = new())
            {
                // Tries the name as a view path first. FindView, which searches the engine's view
                // locations for a view name, is the second attempt.
                ViewEngineResult viewResult = _razorViewEngine.GetView(executingFilePath: null, viewPath: viewName, isMainPage: false);
                if (!viewResult.Success)
                {
                    viewResult = _razorViewEngine.FindView(actionContext, viewName, isMainPage: false);
                }
                if (viewResult.View == null)
                {
                    throw new ArgumentNullException($"{viewName} does not match any available view");
                }

                // The model is attached without any model metadata or validation state.
                ViewDataDictionary viewDictionary = new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary())
                {
                    Model = model
                };

                var viewContext = new ViewContext(
                    actionContext,
                    viewResult.View,
                    viewDictionary,
                    new TempDataDictionary(actionContext.HttpContext, _tempDataProvider),
                    sw,
                    new HtmlHelperOptions()
                );

                try
                {
                    await viewResult.View.RenderAsync(viewContext);
                }
                catch
                {
                    throw;
                }

                string content = sw.ToString();

                // The charset tag is put before the rendered markup, so every result starts with
                // it.
                content = "<meta charset=\"UTF-8\">" + content;

                return content;
            }
        }
    }
}
