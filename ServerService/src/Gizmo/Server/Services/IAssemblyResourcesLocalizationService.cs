using System.ComponentModel.DataAnnotations;

namespace Gizmo.Server.Services
{
    /// <summary>
    /// Translates the names and descriptions that types and members carry in attributes.
    /// </summary>
    public interface IAssemblyResourcesLocalizationService
    {
        string GetLocalizedStringValue(Type type, NameAttribute nameAttribute);

        string GetLocalizedStringValue(Type type, ExtendedDescriptionAttribute descriptionAttribute);
    }
}
