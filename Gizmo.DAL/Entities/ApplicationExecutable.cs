namespace Gizmo.DAL.Entities
{
    public partial class ApplicationExecutable : EntityBase
    {
        public virtual ApplicationInstallData ApplicationInstallData { get; set; }
        public string AssemblyVersion { get; set; }
        /// <summary>
        /// This is nullable, while ExecutionsCount is a plain int that is 0 on a new object.
        /// </summary>
        public DateTime? DateLastExecuted { get; set; }
        public int ExecutionsCount { get; set; }
        public string FileDescription { get; set; }
        public string Filename { get; set; }
        public string LegalCopyright { get; set; }
        public string OriginalFilename { get; set; }
        public string Path { get; set; }
        public string ProductDescription { get; set; }
        public string ProductVersion { get; set; }
    }
}
