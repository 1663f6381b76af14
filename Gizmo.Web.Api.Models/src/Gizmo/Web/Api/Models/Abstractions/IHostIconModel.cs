namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the host icon model and its create and update models share.
/// </summary>
public interface IHostIconModel
{
    byte[] Image { get; set; }
}
