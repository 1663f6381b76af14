namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the tax model and its create and update models share.
/// </summary>
public interface ITaxModel
{
    string Name { get; set; }

    decimal Value { get; set; }
}
