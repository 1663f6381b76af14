using Gizmo;
using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Keys are written as property names, so renaming a property changes the serialized format.
/// </summary>
[MessagePackObject(true)]
public class UserAgreementModelState
{
    public UserAgreementAcceptState AcceptState { get; set; }

    public bool AllowShowLicanceEgitimi { get; set; }

    public bool AllowShowMembershipOnLogin { get; set; }

    public bool AllowShowPaymentMethodOnPayment { get; set; }

    public bool AllowShowPaymentMethodOnSaleItem { get; set; }

    public bool AllowShowPurchaseOnSaleItem { get; set; }

    public bool AllowShowTimeSearchDialog { get; set; }

    public string DisplayName { get; set; }

    public int Id { get; set; }

    public bool IsAccepted { get; set; }

    public bool IsMandatory { get; set; }

    public bool IsRejected { get; set; }

    /// <summary>
    /// Options is a plain int, not a typed enum.
    /// </summary>
    public int Options { get; set; }

    public string Text { get; set; }

    public int UserAgreementId { get; set; }

    public int UserId { get; set; }
}
