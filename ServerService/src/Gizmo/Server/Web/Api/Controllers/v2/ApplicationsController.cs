/*
 * Serves applications under api/v2/Applications. Alongside list, get, create, update and delete,
 * it reads and replaces one image per application. Each action hands its inputs to a same-named
 * Service method and returns that task for MVC to await and serialize. The filter binds from the
 * query string, models bind from the JSON body, and ids bind from integer path segments.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using ServerService;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2;

[ApiVersion("2.0")]
[Route("api/v{version:apiVersion}/[controller]")]
public class ApplicationsController : SecuredControllerWithServiceBase, IApplicationsController
{
    #region Constructor

    /// <summary>
    /// The base class keeps the injected service and exposes it as Service.
    /// </summary>
    public ApplicationsController(Service service) : base(service)
    {
    }

    #endregion

    #region IApplicationsController

    [HttpGet]
    public Task<PagedList<ApplicationModel>> Get([FromQuery] ApplicationsFilter filter)
    {
        return Service.GetApplicationsAsync(filter);
    }

    [HttpGet]
    [Route("{id:int}")]
    public Task<ApplicationModel> GetById(int id)
    {
        return Service.GetApplicationByIdAsync(id);
    }

    [HttpPost]
    public Task<CreateResult> Create([FromBody] ApplicationModelCreate item)
    {
        return Service.CreateApplicationAsync(item);
    }

    /// <summary>
    /// Unlike UpdateApplicationImage, this route has no id, so the body alone identifies the
    /// application.
    /// </summary>
    [HttpPut]
    public Task<UpdateResult> Update([FromBody] ApplicationModelUpdate item)
    {
        return Service.UpdateApplicationAsync(item);
    }

    [HttpDelete]
    [Route("{id:int}")]
    public Task<DeleteResult> Delete(int id)
    {
        return Service.DeleteApplicationAsync(id);
    }

    /// <summary>
    /// The image is one value per application, read by the application id from the path.
    /// </summary>
    [HttpGet]
    [Route("{id:int}/image")]
    public Task<ApplicationModelImage> GetApplicationImage(int id)
    {
        return Service.GetApplicationImageAsync(id);
    }

    /// <summary>
    /// The id from the path picks the application and the body holds the new image data, so PUT
    /// 4/image sends id 4 and that body to the service.
    /// </summary>
    [HttpPut]
    [Route("{id:int}/image")]
    public Task<UpdateResult> UpdateApplicationImage(int id, [FromBody] ApplicationModelImage applicationImage)
    {
        return Service.UpdateApplicationImageAsync(id, applicationImage);
    }

    #endregion
}
