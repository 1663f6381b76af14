namespace Gizmo;

public enum UsageType
{
    Rate,
    Fixed,
    Offer,
    Time = Rate,
    TimeFixed = Fixed,
    TimeOffer = Offer,
}
