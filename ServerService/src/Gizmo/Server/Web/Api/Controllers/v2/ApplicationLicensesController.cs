/*
 * Gives read-only access to application licenses under api/v2/ApplicationLicenses: a filtered,
 * paged list and a lookup by integer id, both forwarded to Service. No create, update or delete
 * actions are declared here.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using ServerService;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2;

[ApiVersion("2.0")]
[Route("api/v{version:apiVersion}/[controller]")]
public class ApplicationLicensesController : SecuredControllerWithServiceBase, IApplicationLicensesController
{
    #region Constructor

    /// <summary>
    /// The base class holds the service used by both actions.
    /// </summary>
    public ApplicationLicensesController(Service service) : base(service)
    {
    }

    #endregion

    #region IApplicationLicensesController

    [HttpGet]
    public Task<PagedList<ApplicationLicenseModel>> Get([FromQuery] ApplicationLicensesFilter filter)
    {
        return Service.GetApplicationLicensesAsync(filter);
    }

    [HttpGet]
    [Route("{id:int}")]
    public Task<ApplicationLicenseModel> GetById(int id)
    {
        return Service.GetApplicationLicenseByIdAsync(id);
    }

    #endregion
}
