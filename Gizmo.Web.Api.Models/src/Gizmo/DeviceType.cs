namespace Gizmo;

public enum DeviceType
{
    /// <summary>
    /// Value 0, the value of an unset field.
    /// </summary>
    None,
    Hdmi,
    Video,
}
