namespace Gizmo.DAL.Entities
{
    public partial class AppExeDeployment : EntityBase
    {
        public virtual AppExe AppExe { get; set; }
        public int AppExeId { get; set; }
        public virtual Deployment Deployment { get; set; }
        public int DeploymentId { get; set; }
        /// <summary>
        /// UseOrder orders the deployments of one executable.
        /// </summary>
        public int UseOrder { get; set; }
    }
}
