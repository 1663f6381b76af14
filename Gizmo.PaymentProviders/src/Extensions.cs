/*
 * Registers every payment provider with dependency injection and configures the HTTP clients they
 * use. Each provider is added as a transient concrete type and then forwarded to its own interface
 * and to IPaymentProvider. Resolving all IPaymentProvider services therefore yields one new
 * instance of each of the seven providers. Gateway addresses and credentials are read from options
 * snapshots inside the client callbacks, so they are picked up whenever a client is built, not at
 * registration.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Gizmo.PaymentProviders;

public static class Extensions
{
    /// <summary>
    /// Регистрация Stripe провайдера, доступен через IStripePaymentProvider/IPaymentProvider
    /// </summary>
    public static void AddPaymentProviders(this IServiceCollection serviceCollection)
    {
        // The interface registrations below resolve this concrete registration, so each request
        // for either interface creates a new provider.
        serviceCollection.AddTransient<StripePaymentProvider>();
        serviceCollection.AddTransient<IStripePaymentProvider>(sp => sp.GetRequiredService<StripePaymentProvider>());
        serviceCollection.AddTransient<IPaymentProvider>(sp => sp.GetRequiredService<StripePaymentProvider>());

        serviceCollection.AddHttpClient("StripeHttpClient");
        // The factory runs on every resolution, because the registration is transient. Each
        // StripeClient is therefore built from the option values current at that moment.
        serviceCollection.AddTransient<Stripe.IStripeClient, Stripe.StripeClient>(serviceProvider =>
        {
            var httpClientFactory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            // Wraps the named HttpClient so that Stripe calls go through the client factory, with
            // up to two automatic retries on network failure.
            var systemNetHttpClient = new Stripe.SystemNetHttpClient(httpClientFactory.CreateClient("StripeHttpClient"), maxNetworkRetries: 2,
                appInfo: null, enableTelemetry: true);

            // IOptionsSnapshot is a scoped service, so it is resolved from a temporary scope
            // rather than from the provider passed in.
            using var scope = serviceProvider.CreateScope();
            var stripePaymentProviderOptions = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<StripePaymentProviderOptions>>();
            // The secret key becomes the API key, and ApiUrl becomes the API base. When ApiUrl is
            // null, the library keeps its own default address, and the trailing nulls leave its
            // other defaults unchanged.
            return new Stripe.StripeClient(stripePaymentProviderOptions.Value.SecretKey,
                null, systemNetHttpClient, stripePaymentProviderOptions.Value.ApiUrl, null, null);
        });
        // Each Stripe service receives its own freshly resolved IStripeClient, so it reflects the
        // options in effect when the service is requested.
        serviceCollection.AddTransient(serviceProvider =>
        {
            var stripeClient = serviceProvider.GetRequiredService<Stripe.IStripeClient>();
            return new Stripe.Checkout.SessionService(stripeClient);
        });
        serviceCollection.AddTransient(serviceProvider =>
        {
            var stripeClient = serviceProvider.GetRequiredService<Stripe.IStripeClient>();
            return new Stripe.PaymentLinkService(stripeClient);
        });
        serviceCollection.AddTransient(serviceProvider =>
        {
            var stripeClient = serviceProvider.GetRequiredService<Stripe.IStripeClient>();
            return new Stripe.WebhookEndpointService(stripeClient);
        });


        #region Tinkoff bank

        serviceCollection.AddTransient<TinkoffPaymentProvider>();
        serviceCollection.AddTransient<ITinkoffPaymentProvider>(provider => provider.GetRequiredService<TinkoffPaymentProvider>());
        serviceCollection.AddTransient<IPaymentProvider>(provider => provider.GetRequiredService<TinkoffPaymentProvider>());

        // Registers a typed client for the provider. This callback runs each time such an
        // HttpClient is created. A malformed ApiUrl therefore throws UriFormatException when a
        // client is created, not during registration.
        serviceCollection.AddHttpClient<TinkoffPaymentProvider>((serviceProvider, client) =>
        {
            using var scope = serviceProvider.CreateScope();
            // The options are read while the scope is alive; they supply the gateway address.
            var options = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<TinkoffPaymentProviderOptions>>(); //force option configuration

            // When ApiUrl is not configured, it falls back to the gateway's fixed public address.
            client.BaseAddress = new Uri(options.Value.ApiUrl ?? "https://securepay.tinkoff.ru");
        });
        #endregion


        #region CloudPayments Provider

        serviceCollection.AddTransient<CloudPaymentsProvider>();
        serviceCollection.AddTransient<ICloudPaymentsProvider>(provider => provider.GetRequiredService<CloudPaymentsProvider>());
        serviceCollection.AddTransient<IPaymentProvider>(provider => provider.GetRequiredService<CloudPaymentsProvider>());

        serviceCollection.AddHttpClient<CloudPaymentsProvider>((serviceProvider, client) =>
        {
            using var scope = serviceProvider.CreateScope();
            var cloudPaymentsOptions = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<CloudPaymentsPaymentProviderOptions>>();
            // Builds HTTP Basic credentials by Base64-encoding the UTF-8 bytes of
            // "PublicId:Password". For example, "a" and "b" give "a:b", which becomes the header
            // "Basic YTpi".
            string authInfo = cloudPaymentsOptions.Value.PublicId + ":" + cloudPaymentsOptions.Value.Password;
            authInfo = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(authInfo));

            client.BaseAddress = new Uri(cloudPaymentsOptions.Value.ApiUrl ?? "https://api.cloudpayments.ru");
            client.DefaultRequestHeaders.Add("Authorization", "Basic " + authInfo);
        });
        #endregion

        #region PaySelection Provider

        serviceCollection.AddTransient<PaySelectionProvider>();
        serviceCollection.AddTransient<IPaySelectionProvider>(provider => provider.GetRequiredService<PaySelectionProvider>());
        serviceCollection.AddTransient<IPaymentProvider>(provider => provider.GetRequiredService<PaySelectionProvider>());

        serviceCollection.AddHttpClient<PaySelectionProvider>((serviceProvider, client) =>
        {
            using var scope = serviceProvider.CreateScope();
            var cloudPaymentsOptions = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<PaySelectionProviderOptions>>();

            client.BaseAddress = new Uri(cloudPaymentsOptions.Value.ApiUrl ?? "https://webform.payselection.com");
            // Sends the configured site ID on every request in the X-SITE-ID header.
            client.DefaultRequestHeaders.Add("X-SITE-ID", cloudPaymentsOptions.Value.SiteId);
        });
        #endregion

        #region OPay Provider

        serviceCollection.AddTransient<OPayPaymentProvider>();
        serviceCollection.AddTransient<IOPayPaymentProvider>(provider => provider.GetRequiredService<OPayPaymentProvider>());
        serviceCollection.AddTransient<IPaymentProvider>(provider => provider.GetRequiredService<OPayPaymentProvider>());

        serviceCollection.AddHttpClient<OPayPaymentProvider>((serviceProvider, client) =>
        {
            using var scope = serviceProvider.CreateScope();
            var options = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<OPayPaymentProviderOptions>>();

            // The default address ends with a slash, so relative request paths are appended after
            // its last segment instead of replacing it. Every request carries PublicKey as a
            // Bearer token and also carries the merchant ID header.
            client.BaseAddress = new Uri(options.Value.ApiUrl ?? "https://api.opaycheckout.com/api/v1/international/");
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + options.Value.PublicKey);
            client.DefaultRequestHeaders.Add("MerchantId", options.Value.MerchantId);
        });
        #endregion

        #region Kaspi Provider

        serviceCollection.AddTransient<KaspiPaymentProvider>();
        serviceCollection.AddTransient<IKaspiPaymentProvider>(provider => provider.GetRequiredService<KaspiPaymentProvider>());
        serviceCollection.AddTransient<IPaymentProvider>(provider => provider.GetRequiredService<KaspiPaymentProvider>());

        serviceCollection.AddHttpClient<KaspiPaymentProvider>((serviceProvider, client) =>
        {
            using var scope = serviceProvider.CreateScope();
            var options = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<KaspiPaymentProviderOptions>>();
            client.BaseAddress = new Uri(options.Value.ApiUrl ?? "https://kaspi.kz");
        });
        #endregion

        #region Click Provider

        serviceCollection.AddTransient<ClickPaymentProvider>();
        serviceCollection.AddTransient<IClickPaymentProvider>(provider => provider.GetRequiredService<ClickPaymentProvider>());
        serviceCollection.AddTransient<IPaymentProvider>(provider => provider.GetRequiredService<ClickPaymentProvider>());

        serviceCollection.AddHttpClient<ClickPaymentProvider>((serviceProvider, client) =>
        {
            using var scope = serviceProvider.CreateScope();
            // The Click client always uses this fixed base address and reads no options.
            client.BaseAddress = new Uri("https://my.click.uz");
        });
        #endregion
    }

    /// <summary>
    /// Takes the IConfiguration that AddPaymentProviders does not receive, and hands it to
    /// AddStoreOptions keyed by IPaymentProvider.
    /// </summary>
    public static void ConfigurePaymentProviders(this IServiceCollection serviceCollection, IConfiguration configuration)
    {
        serviceCollection.AddStoreOptions<IPaymentProvider>(configuration);
    }
}
