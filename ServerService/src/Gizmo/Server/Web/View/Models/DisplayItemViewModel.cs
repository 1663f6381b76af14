/*
 * Item shown on a page: a required name with an optional build number and link.
 */
using System.Runtime.Serialization;

namespace Gizmo.Server.Web.View.Models
{
    public class DisplayItemViewModel
    {
        [DataMember] public string Name { get; set; } = null!;

        [DataMember] public string? BuildNumber { get; set; }

        [DataMember] public string? Link { get; set; }
    }
}
