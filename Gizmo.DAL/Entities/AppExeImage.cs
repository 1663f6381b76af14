namespace Gizmo.DAL.Entities
{
    public partial class AppExeImage : ImageBase
    {
    }
}
