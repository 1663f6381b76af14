namespace Gizmo.DAL.Entities
{
    public partial class ProductOLTimeFixed : ProductOLExtended
    {
    }
}
