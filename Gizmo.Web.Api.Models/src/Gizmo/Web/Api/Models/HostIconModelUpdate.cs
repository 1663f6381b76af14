using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a host icon.
/// </summary>
public class HostIconModelUpdate : IModelIntIdentifier, IHostIconModel
{
    public int Id { get; set; }

    public byte[] Image { get; set; }
}
