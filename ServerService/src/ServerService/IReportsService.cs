using Gizmo.Web.Api.Model;

namespace ServerService
{
    public partial interface IReportsService
    {
    }
}
