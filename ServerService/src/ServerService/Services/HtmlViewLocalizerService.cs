/*
 * Wraps an IHtmlLocalizer bound to the SharedResource resources, so views can look up localized
 * HTML strings by key.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.Localization;

namespace ServerService.Services
{
    [Register(typeof(IHtmlViewLocalizerService))]
    public sealed class HtmlViewLocalizerService : IHtmlViewLocalizerService
    {
        private readonly IHtmlLocalizer _localizer;
        public HtmlViewLocalizerService(IHtmlLocalizerFactory factory)
        {
            Type resSource = typeof(SharedResource);
            // The base name "SharedResource" and the name of the assembly that declares
            // SharedResource locate the resources. A null full name falls back to an empty string.
            var assemblyName = new AssemblyName(resSource.GetTypeInfo().Assembly.FullName ?? "");

            _localizer = factory.Create("SharedResource", assemblyName.Name);
        }

        public LocalizedHtmlString this[string key]
        {
            get
            {
                return GetLocalizedString(key);
            }
        }

        public LocalizedHtmlString GetLocalizedString(string key)
        {
            return _localizer[key];
        }

        /// <summary>
        /// Returns the plain string value of the localized entry.
        /// </summary>
        public string GetLocalizedStringValue(string key)
        {
            return GetLocalizedString(key).Value;
        }
    }
}
