using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class InvoicePaymentsController : SecuredControllerWithServiceBase, IInvoicePaymentsController
    {
        /// <summary>
        /// Invoice payments are listed, read by id and created only; this controller offers no
        /// update or delete.
        /// </summary>
        public InvoicePaymentsController(ServerService.Service service)
            : base(service)
        {
        }

        /// <summary>
        /// Returns invoice payments using invoice payments filter
        /// </summary>
        /// <param name="filter">The invoice payments filter attributes</param>
        [HttpGet]
        public Task<PagedList<InvoicePaymentModel>> Get([FromQuery] InvoicePaymentsFilter filter) => Service.GetInvoicePaymentsAsync(filter);

        /// <summary>
        /// Returns the invoice payment corresponding to the specified identifier from the filter set
        /// </summary>
        /// <param name="id">Identifies the specific invoice to return</param>
        [Route("{id:int}")]
        [HttpGet]
        public Task<InvoicePaymentModel> GetById(int id) => Service.GetInvoicePaymentByIdAsync(id);

        /// <summary>
        /// Creates a new invoice payment according the attributes set on the specified invoice payment
        /// </summary>
        /// <param name="invoicePayment">The attributes of the new invoice payment</param>
        [HttpPost]
        public Task<CreateResult> Create([FromBody] InvoicePaymentModelCreate invoicePayment) => Service.CreateInvoicePaymentAsync(invoicePayment);
    }
}
