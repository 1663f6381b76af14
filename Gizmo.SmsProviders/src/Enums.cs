namespace Gizmo.SmsProviders;

/// <summary>
/// How a confirmation code is delivered.
/// </summary>
[Flags]
public enum SMSProviderDeliveryMethod
{
    SMS = 1,
    FlashCall = 2,
}

/// <summary>
/// Number of digits of a flash call code.
/// </summary>
public enum FlashCodeLength
{
    Six,
    Four,
}

/// <summary>
/// HTTP method of a request.
/// </summary>
public enum HttpRequestMethod
{
    Post,
    Get,
}
