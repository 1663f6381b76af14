/*
 * Serves application personal-file records under api/v2/ApplicationPersonalFiles with list,
 * get-by-id, create, update and delete, each passed unchanged to Service. These routes address
 * personal files as top-level records. The executables controller reaches them as children of one
 * executable.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using ServerService;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2;

[ApiVersion("2.0")]
[Route("api/v{version:apiVersion}/[controller]")]
public class ApplicationPersonalFilesController : SecuredControllerWithServiceBase, IApplicationPersonalFilesController
{
    #region Constructor

    /// <summary>
    /// The base class stores the service and exposes it as Service to the actions below.
    /// </summary>
    public ApplicationPersonalFilesController(Service service) : base(service)
    {
    }

    #endregion

    #region IApplicationPersonalFilesController

    [HttpGet]
    public Task<PagedList<ApplicationPersonalFileModel>> Get([FromQuery] ApplicationPersonalFilesFilter filter)
    {
        return Service.GetApplicationPersonalFilesAsync(filter);
    }

    [HttpGet]
    [Route("{id:int}")]
    public Task<ApplicationPersonalFileModel> GetById(int id)
    {
        return Service.GetApplicationPersonalFileByIdAsync(id);
    }

    [HttpPost]
    public Task<CreateResult> Create([FromBody] ApplicationPersonalFileModelCreate item)
    {
        return Service.CreateApplicationPersonalFileAsync(item);
    }

    /// <summary>
    /// The route has no id, so the body model must identify the personal file being updated.
    /// </summary>
    [HttpPut]
    public Task<UpdateResult> Update([FromBody] ApplicationPersonalFileModelUpdate item)
    {
        return Service.UpdateApplicationPersonalFileAsync(item);
    }

    /// <summary>
    /// The int constraint keeps non-numeric paths from matching this route.
    /// </summary>
    [HttpDelete]
    [Route("{id:int}")]
    public Task<DeleteResult> Delete(int id)
    {
        return Service.DeleteApplicationPersonalFileAsync(id);
    }

    #endregion
}
