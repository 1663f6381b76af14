/*
 * Creates a payment request with a chosen provider. It rejects non-positive amounts and resolves
 * the provider by GUID through PaymentProviderService. It then settles the success and cancel
 * redirect URLs and copies the caller's fields and metadata into the provider's parameters.
 * Finally it calls the provider's CreateAsync and turns a Failure status into a
 * PaymentRequestException.
 */
using Gizmo.PaymentProviders;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using SharedLib;
using SharedLib.Configuration;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories;

[Register(typeof(IPaymentRequestService))]
public sealed class PaymentRequestService : IPaymentRequestService
{
    private readonly PaymentProviderService _paymentProviderService;
    private readonly IOptionsMonitor<ServiceWebConfig> _webOptions;
    private readonly IOptionsMonitor<PaymentProvidersConfig> _paymentProvidersOptions;

    public PaymentRequestService(PaymentProviderService paymentProviderService, IOptionsMonitor<ServiceWebConfig> webOptions, IOptionsMonitor<PaymentProvidersConfig> paymentProvidersOptions)
    {
        _paymentProviderService = paymentProviderService;
        _webOptions = webOptions;
        _paymentProvidersOptions = paymentProvidersOptions;
    }

    public async Task<PaymentRequestCreateResultModel> PaymentRequestCreateAsync(PaymentRequestCreateParametersModel parameters, Guid paymentProviderGuid, CancellationToken cancellationToken = default)
    {
        // Zero is rejected as well. An amount of 0 throws before any provider is contacted.
        if (parameters.Amount <= 0M)
        {
            // invalid payment amount
            throw new ArgumentOutOfRangeException(nameof(parameters.Amount));
        }

        var paymentProvider = _paymentProviderService.Get(paymentProviderGuid);

        string cancelUrl = parameters.CancelUrl!;
        string successUrl = parameters.SuccessUrl!;

        // Fallback order: the caller's URL if it parses as absolute, otherwise the configured
        // PaymentSuccessUrl, otherwise a hard-coded address. A null or relative value such as
        // "/done" fails TryCreate and moves on to the next option.
        if (!Uri.TryCreate(successUrl, UriKind.Absolute, out Uri? sucessRedirectUrl))
        {
            if (!Uri.TryCreate(_paymentProvidersOptions.CurrentValue.PaymentSuccessUrl, UriKind.Absolute, out sucessRedirectUrl))
            {
                sucessRedirectUrl = new Uri("https://www.payments.example/payment/success");
            }
        }

        // Same three-step fallback as the success URL, using PaymentCancelUrl from configuration.
        if (!Uri.TryCreate(cancelUrl, UriKind.Absolute, out Uri? cancelRedirectUrl))
        {
            if (!Uri.TryCreate(_paymentProvidersOptions.CurrentValue.PaymentCancelUrl, UriKind.Absolute, out cancelRedirectUrl))
            {
                cancelRedirectUrl = new Uri("https://www.payments.example/payment/failure");
            }
        }

        // The redirect URLs are passed as the Uri's string form. Every other field is copied
        // unchanged from the caller's parameters.
        var paymentCreateRequestParameters = new PaymentProviderRequestCreateParameters
        {
            CancelUrl = cancelRedirectUrl.ToString(),
            SuccessUrl = sucessRedirectUrl.ToString(),
            Amount = parameters.Amount,
            CustomerEmail = parameters.CustomerEmail,
            Description = parameters.Description,
            Currency = parameters.Currency,
            PaymentIntent = parameters.PaymentIntent,

            IsService = parameters.IsService,
            TaxSystem = parameters.TaxSystem,
            AdvancePaymentType = parameters.AdvancePaymentType,
            BusinessVATNumber = parameters.BusinessVATNumber,
            BusinessWebSite = parameters.BusinessWebSite,
            VatRate = parameters.VatRate,
            OnlineReceipt = parameters.OnlineReceipt
        };

        // Metadata entries are added one by one into the MetaData collection the parameters object
        // already holds.
        foreach (var m in parameters.Metadata)
        {
            paymentCreateRequestParameters.MetaData.Add(m.Key, m.Value);
        }

        var response = await paymentProvider.CreateAsync(paymentCreateRequestParameters, cancellationToken);

        // Only the Failure status throws. Any other status code is treated as created. A missing
        // provider message is replaced by a generic one.
        if (response.StatusCode == PaymentProviderRequestCreateStatusCode.Failure)
        {
            throw new PaymentRequestException(response.ProviderStatusMessage ?? "Payment provider error.", PaymentRequestExceptionErrorCode.PaymentProviderError);
        }

        // A missing PaymentUrl becomes an empty string. The QR images are passed through as
        // returned, and Provider echoes the GUID that was requested.
        return new PaymentRequestCreateResultModel()
        {
            PaymentUrl = response.PaymentUrl ?? string.Empty,
            QrImage = response.QrImage,
            NativeQrImage = response.NativeQRImage,
            Provider = paymentProviderGuid
        };
    }
}
