namespace Gizmo.DAL.Entities
{
    public partial class ApplicationExecutableExceptionEntry : EntityBase
    {
    }
}
