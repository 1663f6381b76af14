namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// The device is already assigned to a host.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.DeviceAssignedToHostException)]
    public class DeviceAssignedToHostException : Exception
    {
        public DeviceAssignedToHostException() : base("Device is already assigned to a host.")
        {
        }
    }
}
