using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;

namespace Gizmo.Server.Web
{
    /// <summary>
    /// Reads a request body as is: text/plain into a string, application/octet-stream into bytes.
    /// </summary>
    public sealed class RawRequestBodyFormatter : InputFormatter
    {
        /// <summary>
        /// Chosen by request content type, so JSON bodies still go to the JSON formatter.
        /// </summary>
        public RawRequestBodyFormatter()
        {
            SupportedMediaTypes.Add("text/plain");
            SupportedMediaTypes.Add("application/octet-stream");
        }

        /// <summary>
        /// Parameters of any other type are never read by this formatter, even with these media
        /// types.
        /// </summary>
        protected override bool CanReadType(Type type) => type == typeof(string) || type == typeof(byte[]);

        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
        {
            var request = context.HttpContext.Request;

            if (context.ModelType == typeof(string))
            {
                // Disposing the reader also disposes the request body. The body is read only once.
                using var reader = new StreamReader(request.Body);
                return await InputFormatterResult.SuccessAsync(await reader.ReadToEndAsync());
            }

            // The whole body is buffered in memory, bounded only by the server's request size
            // limit.
            using var ms = new MemoryStream();
            await request.Body.CopyToAsync(ms);
            return await InputFormatterResult.SuccessAsync(ms.ToArray());
        }
    }

    /// <summary>
    /// Binds a pagination cursor from its string form (see <see cref="PaginationCursorJsonConverter"/>).
    /// </summary>
    public sealed class ModelBinderProvider : IModelBinderProvider
    {
        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            // Returning null lets the next provider try. It is inserted at index 0 in
            // ConfigureServices, so it is asked before the built-in binders.
            return context.Metadata.ModelType == typeof(PaginationCursor) ? new PaginationCursorModelBinder() : null;
        }

        private sealed class PaginationCursorModelBinder : IModelBinder
        {
            public Task BindModelAsync(ModelBindingContext bindingContext)
            {
                var value = bindingContext.ValueProvider.GetValue(bindingContext.ModelName).FirstValue;
                // A missing or empty value leaves the result unset, so the parameter stays null
                // and no error is recorded.
                if (string.IsNullOrEmpty(value))
                    return Task.CompletedTask;

                try
                {
                    bindingContext.Result = ModelBindingResult.Success(PaginationCursorJsonConverter.Decode(value));
                }
                catch (FormatException)
                {
                    // A malformed cursor becomes a model state error instead of an exception.
                    bindingContext.ModelState.TryAddModelError(bindingContext.ModelName, "Invalid cursor.");
                }
                return Task.CompletedTask;
            }
        }
    }

    /// <summary>
    /// Finds template views by name at the root of the templates folder.
    /// </summary>
    public sealed class ViewLocationExpander : IViewLocationExpander
    {
        public IEnumerable<string> ExpandViewLocations(ViewLocationExpanderContext context, IEnumerable<string> viewLocations)
        {
            // Appended after the default locations, so views in controller and shared folders are
            // found first. {0} is the view name: "Receipt" is looked up as "/Receipt.cshtml" at
            // the root of each file provider.
            return viewLocations.Append("/{0}.cshtml");
        }

        /// <summary>
        /// No values are added, so the located views are cached under the view engine's default
        /// keys only.
        /// </summary>
        public void PopulateValues(ViewLocationExpanderContext context)
        {
        }
    }
}
