using MessagePack;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the assistance request list.
/// </summary>
[MessagePackObject(true)]
public class AssistanceRequestFilter : IModelFilter<AssistanceRequestModel>
{
    public ModelFilterPagination Pagination { get; set; }
    public AssistanceRequestStatus? Status { get; set; }

    public int? UserId { get; set; }
}
