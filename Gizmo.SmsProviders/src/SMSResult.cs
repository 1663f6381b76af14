namespace Gizmo.SmsProviders;

/// <summary>
/// Represents result sms.
/// Base type for all sms providers sms results.
/// </summary>
public sealed class SMSResult : ProviderResult
{
}
