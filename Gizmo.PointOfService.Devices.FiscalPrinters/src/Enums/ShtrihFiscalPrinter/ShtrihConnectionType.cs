namespace Gizmo.PointOfService.Enums.ShtrihFiscalPrinter
{
    /// <summary>
    /// How the Shtrih register is attached: a (virtual) COM port over USB, or the network.
    /// </summary>
    public enum ShtrihConnectionType
    {
        Usb = 0,
        EthernetUdp = 6,
    }
}
