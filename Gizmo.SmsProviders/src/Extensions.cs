using System.Net.Http.Headers;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Gizmo.SmsProviders;

/// <summary>
/// Registration entry point for all SMS providers and their typed HTTP clients.
/// </summary>
public static class Extensions
{

    /// <summary>
    /// Adds <see cref="ISmsProvider"/> implementations.
    /// </summary>
    /// <param name="serviceCollection">The service collection.</param>
    public static void AddSmsProviders(this IServiceCollection serviceCollection)
    {
        // Registers code page encodings which are not available by default.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // Adds each provider as transient instance.
        serviceCollection.AddTransient<SmscProvider>();
        // Each concrete registration is replaced by the typed-client registration from
        // AddHttpClient below. When a concrete provider is resolved, the last registration wins,
        // so it receives its configured HttpClient.
        serviceCollection.AddTransient<SmsAeroProvider>();
        serviceCollection.AddTransient<RedSmsProvider>();
        serviceCollection.AddTransient<CustomSmsProvider>();
        serviceCollection.AddTransient<TwilioSmsProvider>();
        // Registers Smsc instance.
        serviceCollection.AddTransient<ISmsProvider, SmscProvider>(sp => sp.GetRequiredService<SmscProvider>());
        // Registers SmsAero instance.
        serviceCollection.AddTransient<ISmsProvider, SmsAeroProvider>(sp => sp.GetRequiredService<SmsAeroProvider>());
        // Registers RedSms instance.
        serviceCollection.AddTransient<ISmsProvider, RedSmsProvider>(sp => sp.GetRequiredService<RedSmsProvider>());
        // Registers Custom instance.
        serviceCollection.AddTransient<ISmsProvider, CustomSmsProvider>(sp => sp.GetRequiredService<CustomSmsProvider>());
        // Each ISmsProvider entry forwards to the concrete type, so all providers can be
        // enumerated as ISmsProvider and still get their typed HttpClient.
        serviceCollection.AddTransient<ISmsProvider, TwilioSmsProvider>(sp => sp.GetRequiredService<TwilioSmsProvider>());
        // Creates http client for Smsc instance.
        serviceCollection.AddHttpClient<SmscProvider>((sp, client)
            => client.BaseAddress = new Uri(sp.GetRequiredService<IOptions<SmscProviderOptions>>().Value.ApiUrl ?? "https://smsc.ru/sys/send.php?pp549585"));
        // Creates http client for SmsAero instance.
        serviceCollection.AddHttpClient<SmsAeroProvider>((sp, client) =>
        {
            // The trailing slash is required, or relative request paths would replace the "v2"
            // segment instead of appending to it.
            // Credentials are read from IOptions each time a client is configured, so the Basic
            // header carries "Login:ApiKey" encoded as UTF-8 and then Base64.
            var options = sp.GetRequiredService<IOptions<SmsAeroProviderOptions>>();
            client.BaseAddress = new Uri(options.Value.ApiUrl ?? "https://gate.smsaero.ru/v2/");
            var bytes = System.Text.Encoding.UTF8.GetBytes($"{options.Value.Login}:{options.Value.ApiKey}");
            client.DefaultRequestHeaders.Authorization =
                  new AuthenticationHeaderValue("Basic", Convert.ToBase64String(bytes));
        });
        // Creates http client for RedSms instance.
        serviceCollection.AddHttpClient<RedSmsProvider>((sp, client)
            => client.BaseAddress = new Uri(sp.GetRequiredService<IOptions<RedSmsProviderOptions>>().Value.ApiUrl ?? "https://cp.redsms.ru/api/"));
        // Creates http client for Custom instance.
        serviceCollection.AddHttpClient<CustomSmsProvider>();
        // Twilio has no fixed base address; it depends on the account SID from options.
        serviceCollection.AddHttpClient<TwilioSmsProvider>((sp, client) =>
        {
            var options = sp.GetRequiredService<IOptions<TwilioSmsProviderOptions>>();
            // The SID is part of the path and the trailing slash keeps relative request paths
            // under the account.
            client.BaseAddress = new Uri($"{options.Value.ApiUrl ?? "https://api.twilio.com/"}2010-04-01/Accounts/{options.Value.AccountSID}/");
            // Basic authentication uses "AccountSID:AuthToken" encoded as ASCII and then Base64.
            var authStringBytes = System.Text.Encoding.ASCII.GetBytes($"{options.Value.AccountSID}:{options.Value.AuthToken}");
            var authString = System.Convert.ToBase64String(authStringBytes);
            client.DefaultRequestHeaders.Authorization =
                  new AuthenticationHeaderValue("Basic", authString);
        });
    }

    /// <summary>
    /// Configures <see cref="ISmsProvider"/> options from the configuration.
    /// </summary>
    /// <param name="serviceCollection">The service collection.</param>
    /// <param name="configuration">The configuration to extract provider options from.</param>
    public static void ConfigureSmsProviders(this IServiceCollection serviceCollection, IConfiguration configuration)
        => serviceCollection.AddStoreOptions<ISmsProvider>(configuration);
}
