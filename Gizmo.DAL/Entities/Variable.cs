namespace Gizmo.DAL.Entities
{
    public partial class Variable : EntityBase
    {
        public string Name { get; set; }
        public global::SharedLib.ModuleScopes Scope { get; set; }
        public int UseOrder { get; set; }
        public string Value { get; set; }
    }
}
