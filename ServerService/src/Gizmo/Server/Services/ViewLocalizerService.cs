using ServerService;
using Microsoft.Extensions.Localization;
using System.Reflection;

namespace Gizmo.Server.Services
{
    /// <summary>
    /// Provides translations of default embeded view template with default locale being default <see cref="System.Globalization.CultureInfo"/>.
    /// </summary>
    [Register(typeof(IViewLocalizerService))]
    public sealed class ViewLocalizerService : IViewLocalizerService
    {
        private readonly IStringLocalizer _localizer;

        /// <summary>
        /// Resource lookup is keyed to the assembly holding SharedResource, not the calling
        /// assembly, so views get that assembly's translations.
        /// </summary>
        public ViewLocalizerService(
            IStringLocalizerFactory factory
            )
        {
            var type = typeof(SharedResource);
            var assemblyName = new AssemblyName(type.GetTypeInfo().Assembly.FullName);
            _localizer = factory.Create(nameof(SharedResource), assemblyName.Name);
        }

        public LocalizedString this[string key]
        {
            get
            {
                return _localizer[key];
            }
        }

        /// <summary>
        /// Gets translated string, based on current <see cref="System.Globalization.CultureInfo"/> or default, if <see cref="System.Globalization.CultureInfo"/> translation does not exist.
        /// </summary>
        /// <param name="key">Resource key.</param>
        /// <returns>Translation of resource key or key itself, with <see cref="LocalizedString.ResourceNotFound"/>.</returns>
        public LocalizedString GetLocalizedString(string key)
        {
            // A missing key does not throw; the key text comes back with ResourceNotFound set.
            return _localizer[key];
        }

        /// <summary>
        /// Gets translated string value, based on current <see cref="System.Globalization.CultureInfo"/> or default, if <see cref="System.Globalization.CultureInfo"/> translation does not exist.
        /// </summary>
        /// <param name="key">Resource key.</param>
        /// <returns>Translation of resource key or key itself, if there is no translation for key.</returns>
        public string GetLocalizedStringValue(string key)
        {
            return GetLocalizedString(key).Value;
        }
    }
}
