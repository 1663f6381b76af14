namespace Gizmo.DAL.Entities
{
    public partial class Deployment : EntityBase
    {
        /// <summary>
        /// These executables name this deployment as their DefaultDeployment.
        /// </summary>
        public virtual ICollection<AppExe> DefaultedAppExes { get; set; } = new HashSet<AppExe>();
        /// <summary>
        /// Other deployments this one depends on.
        /// </summary>
        public virtual ICollection<Deployment> Dependencies { get; set; } = new HashSet<Deployment>();
        public virtual ICollection<AppExeDeployment> DependentAppExes { get; set; } = new HashSet<AppExeDeployment>();
        public string Destination { get; set; }
        public string Name { get; set; }
        public global::SharedLib.DeployOptionType Options { get; set; }
        public string Source { get; set; }
    }
}
