/*
 * Gives read-only access to register transactions: a paged, filtered list at the root and one
 * transaction by integer id. Both are forwarded to the server service held by the base class, and
 * no create, update or delete actions exist.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class RegisterTransactionsController : SecuredControllerWithServiceBase, IRegisterTransactionsController
    {
        public RegisterTransactionsController(ServerService.Service service)
            : base(service)
        {
        }

        [HttpGet]
        public Task<PagedList<RegisterTransactionModel>> Get([FromQuery] RegisterTransactionsFilter filter)
        {
            return Service.GetRegisterTransactionsAsync(filter);
        }

        [Route("{id:int}")]
        [HttpGet]
        public Task<RegisterTransactionModel> GetById(int id)
        {
            return Service.GetRegisterTransactionByIdAsync(id);
        }

    }
}
