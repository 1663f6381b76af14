namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// A web API model that lists can be sorted and paged by.
/// </summary>
public interface IWebApiModel
{
}
