namespace Gizmo.DAL.Entities
{
    /// <summary>
    /// A branch of the business (kept in memory, not stored).
    /// </summary>
    public class Branch
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
