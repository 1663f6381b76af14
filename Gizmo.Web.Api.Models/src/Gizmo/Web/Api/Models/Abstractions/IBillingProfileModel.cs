namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the billing profile model and its create and update models share.
/// </summary>
public interface IBillingProfileModel
{
    string Name { get; set; }
}
