namespace Gizmo.DAL.Entities
{
    public partial class AppExePersonalFile : EntityBase
    {
        public virtual AppExe AppExe { get; set; }
        public int AppExeId { get; set; }
        public virtual PersonalFile PersonalFile { get; set; }
        public int PersonalFileId { get; set; }
        /// <summary>
        /// UseOrder orders the personal files of one executable.
        /// </summary>
        public int UseOrder { get; set; }
    }
}
