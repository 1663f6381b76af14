using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    /// <summary>
    /// Exposes deposit transactions under the versioned route; only listing, lookup by id and
    /// creation are offered here, with no update or delete. Every call is passed straight to the
    /// shared server service held by the base class.
    /// </summary>
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class DepositTransactionsController : SecuredControllerWithServiceBase, IDepositTransactionsController
    {
        /// <summary>
        /// The service instance comes from dependency injection and is stored by the base class,
        /// which exposes it as Service.
        /// </summary>
        public DepositTransactionsController(ServerService.Service service)
            : base(service)
        {
        }

        /// <summary>
        /// Returns all the deposit transactions
        /// </summary>
        /// <param name="filter">Options to filter the list of deposit transactions</param>
        [HttpGet]
        public Task<PagedList<DepositTransactionModel>> Get([FromQuery] DepositTransactionsFilter filter)
            => Service.GetDepositTransactionsAsync(filter);

        /// <summary>
        /// Returns the deposit transaction identified by the specified identifier
        /// </summary>
        /// <param name="id">Identifies the specific deposit transaction</param>
        [Route("{id:int}")]
        [HttpGet]
        public Task<DepositTransactionModel> GetById(int id) => Service.GetDepositTransactionByIdAsync(id);

        /// <summary>
        /// Creates a deposit transaction as per the attributes of the specified deposit transaction
        /// </summary>
        /// <param name="depositTransaction">The attributes that will be the basis for creating the deposit transaction</param>
        [HttpPost]
        public Task<CreateResult> Create([FromBody] DepositTransactionModelCreate depositTransaction) => Service.CreateDepositTransactionAsync(depositTransaction);
    }
}
