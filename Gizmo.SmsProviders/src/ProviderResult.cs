namespace Gizmo.SmsProviders;

/// <summary>
/// Base type for all sms providers results.
/// </summary>
public abstract class ProviderResult
{
    /// <summary>
    /// Initializes new instance of type <see cref="ProviderResult"/>.
    /// </summary>
    protected ProviderResult()
    {
    }
}
