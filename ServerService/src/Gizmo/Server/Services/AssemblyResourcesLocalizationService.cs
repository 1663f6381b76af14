using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Gizmo.Server.Services
{
    /// <summary>
    /// Looks the attribute's resource key up in the resources of the type's assembly; falls back to the attribute's own text.
    /// </summary>
    [Register(typeof(IAssemblyResourcesLocalizationService))]
    public sealed class AssemblyResourcesLocalizationService : IAssemblyResourcesLocalizationService
    {
        private readonly IStringLocalizerFactory _factory;

        public AssemblyResourcesLocalizationService(IStringLocalizerFactory factory)
        {
            _factory = factory;
        }

        public string GetLocalizedStringValue(Type type, NameAttribute nameAttribute)
        {
            return nameAttribute == null ? null : Localize(type, nameAttribute.ResourceKey, nameAttribute.Name);
        }

        public string GetLocalizedStringValue(Type type, ExtendedDescriptionAttribute descriptionAttribute)
        {
            return descriptionAttribute == null ? null : Localize(type, descriptionAttribute.ResourceKey, descriptionAttribute.Description);
        }

        /// <summary>
        /// A blank key skips the lookup. A missing resource also falls back to the attribute's
        /// text, so a null result comes only from a null attribute or from null attribute text.
        /// </summary>
        private string Localize(Type type, string resourceKey, string defaultValue)
        {
            if (string.IsNullOrWhiteSpace(resourceKey))
                return defaultValue;

            // A localizer for the type is created on every call, and the key is looked up in that
            // type's resources.
            var localized = _factory.Create(type)[resourceKey];
            return localized.ResourceNotFound ? defaultValue : localized.Value;
        }
    }
}
