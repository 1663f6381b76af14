/*
 * Serves application deployment records under api/v2/ApplicationDeployments by passing each
 * request straight to the shared Service and returning its task, which MVC awaits and serializes.
 * The list action reads its filter from the query string. Create and update read their models from
 * the JSON body. Get-by-id and delete take an integer id from the path.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using ServerService;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2;

[ApiVersion("2.0")]
[Route("api/v{version:apiVersion}/[controller]")]
public class ApplicationDeploymentsController : SecuredControllerWithServiceBase, IApplicationDeploymentsController
{
    #region Constructor

    /// <summary>
    /// The base class stores the injected Service, and every action in this controller reaches the
    /// data layer through its Service property.
    /// </summary>
    public ApplicationDeploymentsController(Service service) : base(service)
    {
    }

    #endregion

    #region IApplicationDeploymentsController

    [HttpGet]
    public Task<PagedList<ApplicationDeploymentModel>> Get([FromQuery] ApplicationDeploymentsFilter filter)
    {
        return Service.GetApplicationDeploymentsAsync(filter);
    }

    [HttpGet]
    [Route("{id:int}")]
    public Task<ApplicationDeploymentModel> GetById(int id)
    {
        return Service.GetApplicationDeploymentByIdAsync(id);
    }

    [HttpPost]
    public Task<CreateResult> Create([FromBody] ApplicationDeploymentModelCreate item)
    {
        return Service.CreateApplicationDeploymentAsync(item);
    }

    /// <summary>
    /// The route carries no id, so only the body model can tell the service which deployment to
    /// change.
    /// </summary>
    [HttpPut]
    public Task<UpdateResult> Update([FromBody] ApplicationDeploymentModelUpdate item)
    {
        return Service.UpdateApplicationDeploymentAsync(item);
    }

    [HttpDelete]
    [Route("{id:int}")]
    public Task<DeleteResult> Delete(int id)
    {
        return Service.DeleteApplicationDeploymentAsync(id);
    }

    #endregion
}
