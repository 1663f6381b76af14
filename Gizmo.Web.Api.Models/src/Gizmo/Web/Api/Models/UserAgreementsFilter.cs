using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user agreements list.
/// </summary>
[MessagePackObject(true)]
public class UserAgreementsFilter : IModelFilter<UserAgreementModel>
{
    public bool? IsEnabled { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
