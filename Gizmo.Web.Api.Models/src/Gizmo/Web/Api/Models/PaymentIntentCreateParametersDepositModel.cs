using MessagePack;

namespace Gizmo.Web.Api.Models;

[MessagePackObject(true)]
public class PaymentIntentCreateParametersDepositModel
{
    /// <summary>
    /// Amount is a decimal. UserId and PaymentMethodId are plain, non-nullable ints.
    /// </summary>
    public decimal Amount { get; set; }

    public int PaymentMethodId { get; set; }

    public int UserId { get; set; }
}
