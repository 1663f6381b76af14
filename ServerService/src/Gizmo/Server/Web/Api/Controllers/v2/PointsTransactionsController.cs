/*
 * Lists, fetches by id and creates point transactions by forwarding to the shared Service. This
 * class exposes no update or delete endpoint.
 */
using Microsoft.AspNetCore.Mvc;
using Gizmo.Web.Api.Models;

namespace Gizmo.Server.Web.Api.Controllers.v2;

[ApiVersion("2.0")]
[Route("api/v{version:apiVersion}/[controller]")]
public class PointsTransactionsController  : SecuredControllerWithServiceBase
{
    public PointsTransactionsController(ServerService.Service service) : base(service)
    {
    }

    [HttpGet]
    public Task<PagedList<PointTransactionModel>> Get([FromQuery] PointTransactionFilter filter)
    {
        return Service.PointTransactionGetAsync(filter);
    }

    [HttpGet]
    [Route("{id:int}")]
    public Task<PointTransactionModel> GetById(int id)
    {
        return Service.PointTransactionGetByIdAsync(id);
    }

    [HttpPost]
    public Task<CreateResult> Create([FromBody] PointTransactionModelCreate pointsTransaction)
    {
        // The new transaction comes from the request body, and the service's CreateResult is
        // returned unchanged.
        return Service.PointTransactionCreateAsync(pointsTransaction);
    }
}
