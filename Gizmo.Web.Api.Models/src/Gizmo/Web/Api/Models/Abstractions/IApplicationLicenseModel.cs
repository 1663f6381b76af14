namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the application license model and its create and update models share.
/// </summary>
public interface IApplicationLicenseModel
{
    string Assembly { get; set; }

    string Name { get; set; }

    string Plugin { get; set; }
}
