/*
 * Contract for creating a payment request for the payment provider named by a Guid, passed beside
 * the request parameters.
 */
using Gizmo.Web.Api.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IPaymentRequestService
	{
        Task<PaymentRequestCreateResultModel> PaymentRequestCreateAsync(PaymentRequestCreateParametersModel parameters, Guid paymentProviderGuid, CancellationToken cancellationToken = default);
    }
}
