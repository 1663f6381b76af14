using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class InvoicesController : SecuredControllerWithServiceBase, IInvoicesController
    {
        /// <summary>
        /// Invoice endpoints. Voiding goes through its own PUT route instead of a general update.
        /// </summary>
        public InvoicesController(ServerService.Service service)
            : base(service)
        {
        }

        /// <summary>
        /// Returns invoices using invoices filter
        /// </summary>
        /// <param name="filter">The invoices filter attributes</param>
        [HttpGet]
        public Task<PagedList<InvoiceModel>> Get([FromQuery] InvoicesFilter filter) => Service.GetInvoicesAsync(filter);

        /// <summary>
        /// Returns the invoice corresponding to the specified identifier from the filter set
        /// </summary>
        /// <param name="id">Identifies the specific invoice to return</param>
        [Route("{id:int}")]
        [HttpGet]
        public Task<InvoiceModel> GetById(int id, [FromQuery] ModelFilterOptions options) => Service.GetInvoiceByIdAsync(id, options);

        /// <summary>
        /// Voids an invoice by marking the InvoiceStatus flag on Refunded 
        /// </summary>
        /// <param name="id">The invoice to void / Refund</param>
        /// <param name="refundOptions">The reason for refund with the comments and payment types for refund</param>
        [Route("{id:int}/void")]
        [HttpPut]
        public Task<UpdateResult> VoidInvoice(int id, [FromBody] RefundOptions refundOptions) => Service.VoidInvoiceAsync(id, refundOptions);
    }
}
