namespace Gizmo.Web.Api.Models;

/// <summary>
/// A country as listed on the registration page.
/// </summary>
public class CountryInfo
{
    public string Name { get; set; }

    public string Alpha2Code { get; set; }

    public IEnumerable<string> CallingCodes { get; set; }

    public string CallingCode { get; set; }
}
