namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// Kind of receipt line; the value is FFD tag 1212 (1 goods, 4 service, 10 payment).
    /// </summary>
    public enum ItemEntryType
    {
        Product = 1,
        Goods = Product,
        GoodsReturn = Product,
        Service = 4,
        SalesService = Service,
        Deposit = 10,
        Sale = Product,
        OpenBalance = 12,
    }
}
