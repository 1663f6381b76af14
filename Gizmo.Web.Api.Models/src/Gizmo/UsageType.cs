namespace Gizmo;

public enum UsageType
{
    /// <summary>
    /// Value 0; the aliases below map to Fixed (2) or Offer (3).
    /// </summary>
    Uknown,
    Rate,
    Fixed,
    Offer,
    Time = Offer,
    TimeFixed = Fixed,
    TimeOffer = Offer,
    RestrictedTime = Offer,
    RegularTime = Fixed,
}
