namespace Gizmo;

public enum HostType
{
    /// <summary>
    /// Computer is 0, so an unset HostType reads as Computer.
    /// </summary>
    Computer,
    Endpoint,
}
