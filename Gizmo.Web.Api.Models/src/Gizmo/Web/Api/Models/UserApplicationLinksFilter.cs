using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user application links list.
/// </summary>
[MessagePackObject(true)]
public class UserApplicationLinksFilter : IModelFilter<UserApplicationLinkModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
