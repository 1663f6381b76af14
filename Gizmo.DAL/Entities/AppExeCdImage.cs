namespace Gizmo.DAL.Entities
{
    public partial class AppExeCdImage : EntityBase
    {
        public int AppExeId { get; set; }
        public string CheckExitCode { get; set; }
        /// <summary>
        /// Only the device key is stored. There is no navigation property for it.
        /// </summary>
        public int DeviceId { get; set; }
        public Guid Guid { get; set; }
        public int MountOptions { get; set; }
        public string Path { get; set; }
    }
}
