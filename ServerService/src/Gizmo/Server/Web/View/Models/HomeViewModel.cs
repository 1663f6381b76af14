/*
 * Home page data: downloads, resources and links as item lists, plus an optional version; the
 * lists are null until assigned.
 */
using System.Collections.Generic;

namespace Gizmo.Server.Web.View.Models
{
    public class HomeViewModel
    {
        public List<DisplayItemViewModel> Downloads { get; set; } = null!;

        public List<DisplayItemViewModel> Resources { get; set; } = null!;

        public List<DisplayItemViewModel> Links { get; set; } = null!;

        public string? Version { get; set; }
    }
}
