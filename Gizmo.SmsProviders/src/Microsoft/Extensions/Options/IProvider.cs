namespace Microsoft.Extensions.Options;

/// <summary>
/// Marks a provider (payment, SMS) that is looked up by the GUID of its type.
/// </summary>
public interface IProvider
{
}
