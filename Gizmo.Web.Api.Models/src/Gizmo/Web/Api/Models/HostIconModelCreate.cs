using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a host icon.
/// </summary>
public class HostIconModelCreate : IHostIconModel
{
    public byte[] Image { get; set; }
}
