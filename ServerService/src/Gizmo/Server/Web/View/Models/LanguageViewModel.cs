/*
 * Language choice with a required ISO code and an optional name and flag.
 */
namespace Gizmo.Server.Web.View.Models
{
    public class LanguageViewModel
    {
        public string? Name { get; set; }

        public string? Flag { get; set; }

        public string ISOCode { get; set; } = null!;
    }
}
