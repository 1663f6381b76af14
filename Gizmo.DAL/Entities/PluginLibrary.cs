namespace Gizmo.DAL.Entities
{
    public partial class PluginLibrary : EntityBase
    {
        public string FileName { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Scope uses the shared module-scope type.
        /// </summary>
        public global::SharedLib.ModuleScopes Scope { get; set; }
    }
}
