namespace Gizmo.DAL.Entities
{
    public partial class ExecutableExecutionInfo : EntityBase
    {
    }
}
