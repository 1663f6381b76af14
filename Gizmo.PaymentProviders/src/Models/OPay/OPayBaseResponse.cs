namespace Gizmo.PaymentProviders.Models.OPay;

/// <summary>
/// Reply envelope of the OPay API; code "00000" means success.
/// </summary>
public class OPayBaseResponse<T>
{
    public string? Code { get; set; }
    public string? Message { get; set; }
    public T? Data { get; set; }
}
