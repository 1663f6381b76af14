namespace Gizmo.DAL.Entities
{
    public partial class AppExe : EntityBase
    {
        public bool Accessible { get; set; }
        public virtual App App { get; set; }
        public virtual ICollection<AppExeCdImage> AppExeCdImages { get; set; } = new HashSet<AppExeCdImage>();
        /// <summary>
        /// AppId is nullable, so an executable can exist without an App.
        /// </summary>
        public int? AppId { get; set; }
        public string Arguments { get; set; }
        public string Caption { get; set; }
        public string CommonExeName { get; set; }
        public string CompanyName { get; set; }
        public virtual Deployment DefaultDeployment { get; set; }
        /// <summary>
        /// The default deployment is kept apart from the ordered Deployments join rows. A null
        /// value means no default is set.
        /// </summary>
        public int? DefaultDeploymentId { get; set; }
        public virtual ICollection<AppExeDeployment> Deployments { get; set; } = new HashSet<AppExeDeployment>();
        public string Description { get; set; }
        public int DisplayOrder { get; set; }
        public string ExeFullPath { get; set; }
        public string ExeName { get; set; }
        public string ExecutablePath { get; set; }
        public string FileDescription { get; set; }
        public Guid Guid { get; set; }
        public string IconPath { get; set; }
        public virtual AppExeImage Image { get; set; }
        public string LegalCopyright { get; set; }
        public virtual ICollection<AppExeLicense> Licenses { get; set; } = new HashSet<AppExeLicense>();
        public virtual ICollection<AppExeMaxUser> MaxUsers { get; set; } = new HashSet<AppExeMaxUser>();
        /// <summary>
        /// Modes, Options and ReservationType use SharedLib enums, while RunMode below is a plain
        /// int.
        /// </summary>
        public global::SharedLib.ApplicationModes Modes { get; set; }
        public string Name { get; set; }
        public global::SharedLib.ExecutableOptionType Options { get; set; }
        public virtual ICollection<AppExePersonalFile> PersonalFiles { get; set; } = new HashSet<AppExePersonalFile>();
        public global::SharedLib.LicenseReservationType ReservationType { get; set; }
        public int RunMode { get; set; }
        public virtual ICollection<AppExeTask> Tasks { get; set; } = new HashSet<AppExeTask>();
        public string WorkingDirectory { get; set; }
    }
}
