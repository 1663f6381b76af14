/*
 * Serves application enterprise records under api/v2/ApplicationEnterprises by forwarding the five
 * standard operations to Service without any extra logic. A GET with query-string filters returns
 * a paged list, and a GET, DELETE or PUT works on a single record. Each action returns the
 * service's task unchanged for MVC to await.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using ServerService;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2;

[ApiVersion("2.0")]
[Route("api/v{version:apiVersion}/[controller]")]
public class ApplicationEnterprisesController : SecuredControllerWithServiceBase, IApplicationEnterprisesController
{
    #region Constructor

    /// <summary>
    /// The service instance is handed to the base class, which exposes it as Service for the
    /// actions below.
    /// </summary>
    public ApplicationEnterprisesController(Service service) : base(service)
    {
    }

    #endregion

    #region IApplicationEnterprisesController

    [HttpGet]
    public Task<PagedList<ApplicationEnterpriseModel>> Get([FromQuery] ApplicationEnterprisesFilter filter)
    {
        return Service.GetAppEnterprisesAsync(filter);
    }

    [HttpGet]
    [Route("{id:int}")]
    public Task<ApplicationEnterpriseModel> GetById(int id)
    {
        return Service.GetApplicationEnterpriseByIdAsync(id);
    }

    [HttpPost]
    public Task<CreateResult> Create([FromBody] ApplicationEnterpriseModelCreate item)
    {
        return Service.CreateApplicationEnterpriseAsync(item);
    }

    [HttpPut]
    public Task<UpdateResult> Update([FromBody] ApplicationEnterpriseModelUpdate item)
    {
        return Service.UpdateApplicationEnterpriseAsync(item);
    }

    /// <summary>
    /// Because of the int constraint, a path like /abc does not match this route and never reaches
    /// the action.
    /// </summary>
    [HttpDelete]
    [Route("{id:int}")]
    public Task<DeleteResult> Delete(int id)
    {
        return Service.DeleteApplicationEnterpriseAsync(id);
    }

    #endregion
}
