namespace Gizmo.DAL.Entities
{
    public partial class Deployment : EntityBase
    {
        public virtual ICollection<Deployment> Dependencies { get; set; } = new HashSet<Deployment>();
        public string Destination { get; set; }
        public string Name { get; set; }
        public int Options { get; set; }
        public string Source { get; set; }
    }
}
