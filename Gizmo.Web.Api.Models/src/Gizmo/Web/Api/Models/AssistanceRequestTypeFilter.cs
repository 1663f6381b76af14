using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the assistance request type list.
/// </summary>
[MessagePackObject(true)]
public class AssistanceRequestTypeFilter : IModelFilter<AssistanceRequestTypeModel>
{
    public bool? IsDeleted { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
