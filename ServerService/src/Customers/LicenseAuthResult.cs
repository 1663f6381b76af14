namespace Customers;

/// <summary>
/// Body of the licence server's answer to a refused authorization.
/// </summary>
public class LicenseAuthResult
{
    public LicenseAuthCodes Result { get; set; }
}
