using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A payment intent as the web API returns it.
/// </summary>
public class PaymentIntentModel : IWebApiModel
{
    /// <summary>
    /// Amount and PaymentMethodId are nullable here, unlike in
    /// PaymentIntentCreateParametersDepositModel.
    /// </summary>
    public decimal? Amount { get; set; }

    public DateTime? Date { get; set; }

    public Guid Guid { get; set; }

    public int Id { get; set; }

    public int? PaymentMethodId { get; set; }

    public Guid Provider { get; set; }

    public PaymentIntentState State { get; set; }

    /// <summary>
    /// TransactionId and TransactionTime may both be unset.
    /// </summary>
    public string TransactionId { get; set; }

    public DateTime? TransactionTime { get; set; }

    public int UserId { get; set; }
}
