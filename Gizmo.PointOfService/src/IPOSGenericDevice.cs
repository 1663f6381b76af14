namespace Gizmo.PointOfService
{
    /// <summary>
    /// A point-of-service device that is connected before use and disconnected after.
    /// </summary>
    public interface IPOSGenericDevice
    {
        Task ConnectAsync(CancellationToken ct = default);

        Task DisconnectAsync();

        Task<bool> IsConnected();
    }
}
