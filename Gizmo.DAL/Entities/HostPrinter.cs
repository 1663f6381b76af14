namespace Gizmo.DAL.Entities
{
    public partial class HostPrinter : Host
    {
    }
}
