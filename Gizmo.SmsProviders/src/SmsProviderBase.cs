using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace Gizmo.SmsProviders;

/// <summary>
/// The base sms poviders type.
/// </summary>
/// <typeparam name="TOptions">Provider options type.</typeparam>
public abstract class SmsProviderBase<TOptions> : ISmsProvider, IProvider, IFlashCallProvider where TOptions : SmsProviderOptionsBase
{
    /// <summary>
    /// Fields are set once in the constructor and exposed to derived providers only through the
    /// protected properties.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly IOptionsMonitor<TOptions> _options;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes new instance of <see cref="SmsProviderBase{TOptions}"/>.
    /// </summary>
    public SmsProviderBase(IOptionsMonitor<TOptions> options, HttpClient httpClient, IServiceProvider serviceProvider, ILogger logger)
    {
        // The options monitor is stored rather than a snapshot, so Options always returns the
        // current store value.
        _options = options;
        _logger = logger;
        _httpClient = httpClient;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Gets current options value.
    /// </summary>
    protected TOptions Options => _options.CurrentValue;

    /// <summary>
    /// Gets associated logger.
    /// </summary>
    protected ILogger Logger => _logger;

    /// <summary>
    /// Gets associated http client.
    /// </summary>
    protected HttpClient HttpClient => _httpClient;

    /// <summary>
    /// Gets associated service provider.
    /// </summary>
    protected IServiceProvider ServiceProvider => _serviceProvider;

    /// <summary>
    /// Delivery method.
    /// </summary>
    public SMSProviderDeliveryMethod DeliveryMethod => GetCurrentDeliveryMethod();

    /// <summary>
    /// Sends SMS asynchronously.
    /// </summary>
    /// <param name="from">Sender number.</param>
    /// <param name="to">Recipient.</param>
    /// <param name="message">Message text.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The result of the sms.</returns>
    protected virtual Task<SMSResult> SendSmsAsyncInternal(string from, string to, string message, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    /// <summary>
    /// Sends flash code asynchronously.
    /// </summary>
    /// <param name="to">Recipient.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The result of flashcall.</returns>
    protected virtual Task<FlashCallResult> FlashCallAsyncInternal(string to, CancellationToken cancellationToken = default)
       => throw new NotSupportedException();

    /// <summary>
    /// Provider supported delivery methods.
    /// </summary>
    protected virtual SMSProviderDeliveryMethod GetSupportedDeliveryMethod() => SMSProviderDeliveryMethod.SMS | SMSProviderDeliveryMethod.FlashCall;

    /// <summary>
    /// Provider current delivery method.
    /// </summary>
    protected virtual SMSProviderDeliveryMethod GetCurrentDeliveryMethod() => Options.DeliveryMethod;

    /// <summary>
    /// Gets <see cref="HttpResponseMessage"/> content or <see cref="Exception"/> if it's not successful request.
    /// </summary>
    protected async Task<T> GetResponseWithException<T>(HttpResponseMessage response, CancellationToken cancellationToken = default) where T : IAPIResponseError
    {
        // The body is read both as a stream for deserialization and as a string for trace logging.
        var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var contentRaw = await response.Content.ReadAsStringAsync(cancellationToken);
        Logger.LogTrace("Provider raw response {raw}", contentRaw);
        // A JSON body of "null" deserializes to null and is rejected here.
        var tResponse = await JsonSerializer.DeserializeAsync<T>(contentStream, new JsonSerializerOptions(), cancellationToken) ?? throw new ArgumentNullException("tResponse");
        if (tResponse.IsError)
        {
            // The provider's error flag is checked before the HTTP status, so a provider error
            // message takes precedence over a generic status failure. A missing message falls back
            // to "Unspecified error.".
            throw new SMSProviderException(tResponse.ErrorMessage ?? "Unspecified error.", tResponse.ErrorCode?.ToString());
        }
        // This runs only when the body reported no error.
        response.EnsureSuccessStatusCode();
        return tResponse;
    }

    /// <summary>
    /// Sends SMS asynchronously.
    /// </summary>
    /// <param name="from">Sender number.</param>
    /// <param name="to">Recipient.</param>
    /// <param name="message">Message text.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The result of the sms.</returns>
    public Task<SMSResult> SendSmsAync(string from, string to, string message, CancellationToken cancellationToken = default)
    {
        // The check uses the provider's supported methods, not the configured DeliveryMethod.
        if (!GetSupportedDeliveryMethod().HasFlag(SMSProviderDeliveryMethod.SMS))
        {
            Logger.LogError("{provider} doesn't accepts sms", GetType().Name);
            throw new NotSupportedException();
        }
        return SendSmsAsyncInternal(from, to, message, cancellationToken);
    }

    /// <summary>
    /// Sends flash code asynchronously.
    /// </summary>
    /// <param name="to">Recipient.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The result of flashcall.</returns>
    public Task<FlashCallResult> FlashCallAsync(string to, CancellationToken cancellationToken = default)
    {
        // Providers that override GetSupportedDeliveryMethod without FlashCall fail here before
        // any request is made.
        if (!GetSupportedDeliveryMethod().HasFlag(SMSProviderDeliveryMethod.FlashCall))
        {
            Logger.LogError("{provider} doesn't accepts falsh calls", GetType().Name);
            throw new NotSupportedException();
        }
        return FlashCallAsyncInternal(to, cancellationToken);
    }
}
