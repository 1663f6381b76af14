namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the application deployments list.
/// </summary>
public class ApplicationDeploymentsFilter : IModelFilter<ApplicationDeploymentModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
