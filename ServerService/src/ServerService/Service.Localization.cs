using System.Resources;

namespace ServerService
{
    public partial class Service
    {
        private ResourceManager _resourceManager;

        /// <summary>
        /// The server's text for a resource name; the name itself when there is none.
        /// </summary>
        public string GetLocalizedString(string name)
        {
            return ResourceManager.GetString(name) ?? name;
        }
    }

    /// <summary>
    /// Texts by section and key, from the server's shared resources (resource name SECTION_KEY, upper case).
    /// </summary>
    public static class LM
    {
        public static string GetString(string section, string key)
        {
            string name = $"{section}_{key}".ToUpperInvariant();
            string text = Service.Current.GetLocalizedString(name);
            return text == name ? key : text;
        }
    }
}
