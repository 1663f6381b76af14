namespace Gizmo.PointOfService.Enums.FiscalPrinters
{
    /// <summary>
    /// How the register sells: on its own or as an agent of the seller.
    /// </summary>
    public enum KassaTypes
    {
        Default = 0,
        AgentOfTheSellerOfGoods = 1,
    }
}
