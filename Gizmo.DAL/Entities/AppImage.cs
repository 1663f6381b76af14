namespace Gizmo.DAL.Entities
{
    public partial class AppImage : ImageBase
    {
        /// <summary>
        /// Back-reference to the App whose Image this is.
        /// </summary>
        public virtual App App { get; set; }
        public DateTime CreatedTime { get; set; }
    }
}
