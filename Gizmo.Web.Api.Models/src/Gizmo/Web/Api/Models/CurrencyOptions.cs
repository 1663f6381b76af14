namespace Gizmo.Web.Api.Models;

public class CurrencyOptions
{
    /// <summary>
    /// The currency code is a plain string; its format is not checked here.
    /// </summary>
    public string CurrencyCode { get; set; }
}
