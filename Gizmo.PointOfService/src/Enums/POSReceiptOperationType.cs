namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// Whether a receipt sells or takes a sale back.
    /// </summary>
    public enum POSReceiptOperationType
    {
        Selling = 0,
        Returning = 1,
    }
}
