using Microsoft.Extensions.Localization;

namespace Gizmo.Server.Services
{
    /// <summary>
    /// Translations of the shared view resources.
    /// </summary>
    public interface IViewLocalizerService
    {
        LocalizedString this[string key] { get; }

        LocalizedString GetLocalizedString(string key);

        string GetLocalizedStringValue(string key);
    }
}
