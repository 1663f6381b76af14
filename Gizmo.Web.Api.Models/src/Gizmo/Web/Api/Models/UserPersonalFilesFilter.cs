using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user personal files list.
/// </summary>
[MessagePackObject(true)]
public class UserPersonalFilesFilter : IModelFilter<UserPersonalFileModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
