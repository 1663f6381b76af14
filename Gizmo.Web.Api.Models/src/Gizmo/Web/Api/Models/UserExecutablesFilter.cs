using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user executables list.
/// </summary>
[MessagePackObject(true)]
public class UserExecutablesFilter : IModelFilter<UserExecutableModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
