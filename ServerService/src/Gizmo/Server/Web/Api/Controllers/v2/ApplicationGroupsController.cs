/*
 * Serves application groups under api/v2/ApplicationGroups, forwarding each call to Service and
 * returning its task. Beside the group itself, it manages which applications belong to a group
 * through the {id}/applications routes. Those routes offer list, add and remove but no update,
 * because a membership has only its two ids. List queries bind from the query string, and write
 * models bind from the JSON body.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using ServerService;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2;

[ApiVersion("2.0")]
[Route("api/v{version:apiVersion}/[controller]")]
public class ApplicationGroupsController : SecuredControllerWithServiceBase, IApplicationGroupsController
{
    #region Constructor

    /// <summary>
    /// The base class keeps this Service instance, and all actions below reach it through the
    /// Service property.
    /// </summary>
    public ApplicationGroupsController(Service service) : base(service)
    {
    }

    #endregion

    #region IApplicationGroupsController

    [HttpGet]
    public Task<PagedList<ApplicationGroupModel>> Get([FromQuery] ApplicationGroupsFilter filter)
    {
        return Service.GetApplicationGroupsAsync(filter);
    }

    [HttpGet]
    [Route("{id:int}")]
    public Task<ApplicationGroupModel> GetById(int id)
    {
        return Service.GetApplicationGroupByIdAsync(id);
    }

    [HttpPost]
    public Task<CreateResult> Create([FromBody] ApplicationGroupModelCreate item)
    {
        return Service.CreateApplicationGroupAsync(item);
    }

    /// <summary>
    /// No id is in the route, so the body model alone says which group is updated.
    /// </summary>
    [HttpPut]
    public Task<UpdateResult> Update([FromBody] ApplicationGroupModelUpdate item)
    {
        return Service.UpdateApplicationGroupAsync(item);
    }

    [HttpDelete]
    [Route("{id:int}")]
    public Task<DeleteResult> Delete(int id)
    {
        return Service.DeleteApplicationGroupAsync(id);
    }

    /// <summary>
    /// The id is the group, and the service returns its member applications as a plain collection
    /// rather than a paged list.
    /// </summary>
    [HttpGet]
    [Route("{id:int}/applications")]
    public Task<IEnumerable<ApplicationGroupApplicationModel>> GetApplicationGroupApplications(int id)
    {
        return Service.GetApplicationGroupApplicationsAsync(id);
    }

    /// <summary>
    /// The group id comes from the path and the application to add comes from the body.
    /// </summary>
    [HttpPost]
    [Route("{id:int}/applications")]
    public Task<CreateResult> CreateApplicationGroupApplication(int id, [FromBody] ApplicationGroupApplicationModelCreate applicationGroupApplication)
    {
        return Service.CreateApplicationGroupApplicationAsync(id, applicationGroupApplication);
    }

    /// <summary>
    /// Removing a member needs both ids. For example, DELETE 3/applications/7 passes group 3 and
    /// application 7 to the service.
    /// </summary>
    [HttpDelete]
    [Route("{id:int}/applications/{applicationId:int}")]
    public Task<DeleteResult> DeleteApplicationGroupApplication(int id, int applicationId)
    {
        return Service.DeleteApplicationGroupApplicationAsync(id, applicationId);
    }

    #endregion
}
