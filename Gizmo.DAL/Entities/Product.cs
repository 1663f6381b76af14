namespace Gizmo.DAL.Entities
{
    public partial class Product : ProductBase
    {
    }
}
