namespace Gizmo.SmsProviders;

/// <summary>
/// Represents sms provider related exception.
/// </summary>
public sealed class SMSProviderException : Exception
{
    /// <summary>
    /// Initializes new instance of type <see cref="SMSProviderException"/>.
    /// </summary>
    public SMSProviderException()
    {
    }

    /// <summary>
    /// Initializes new instance of type <see cref="SMSProviderException"/>.
    /// </summary>
    /// <param name="message">Exceptioon message.</param>
    public SMSProviderException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes new instance of type <see cref="SMSProviderException"/>.
    /// </summary>
    /// <param name="message">Exceptioon message.</param>
    /// <param name="providerErrorCode">Provider error code.</param>
    public SMSProviderException(string message, string providerErrorCode) : base(message)
    {
        // This can be null when the provider response carries no numeric error code.
        ProvderErrorCode = providerErrorCode;
    }

    /// <summary>
    /// Provider error code.
    /// </summary>
    public string ProvderErrorCode { get; init; }
}
