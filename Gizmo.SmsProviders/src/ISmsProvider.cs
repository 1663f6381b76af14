using Microsoft.Extensions.Options;

namespace Gizmo.SmsProviders;

/// <summary>
/// SMS gateway.
/// </summary>
public interface ISmsProvider : IProvider
{
    /// <summary>
    /// Delivery method in use.
    /// </summary>
    SMSProviderDeliveryMethod DeliveryMethod { get; }

    /// <summary>
    /// Sends SMS asynchronously.
    /// </summary>
    Task<SMSResult> SendSmsAync(string from, string to, string message, CancellationToken cancellationToken = default);
}

/// <summary>
/// Gateway that can deliver a code by a flash call.
/// </summary>
public interface IFlashCallProvider
{
    /// <summary>
    /// Sends flash code asynchronously.
    /// </summary>
    Task<FlashCallResult> FlashCallAsync(string to, CancellationToken cancellationToken = default);
}

/// <summary>
/// Gateway reply that may report an error.
/// </summary>
public interface IAPIResponseError
{
    bool IsError { get; }

    string ErrorMessage { get; }

    int? ErrorCode { get; }
}
