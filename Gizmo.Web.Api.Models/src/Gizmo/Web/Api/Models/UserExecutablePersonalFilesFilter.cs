using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user executable personal files list.
/// </summary>
[MessagePackObject(true)]
public class UserExecutablePersonalFilesFilter : IModelFilter<UserExecutablePersonalFileModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
