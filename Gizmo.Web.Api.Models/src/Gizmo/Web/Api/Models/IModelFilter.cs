using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A filter of a list of <typeparamref name="T"/> models with its paging.
/// </summary>
public interface IModelFilter<T> where T : class, IWebApiModel
{
    ModelFilterPagination Pagination { get; set; }
}
