namespace Gizmo.DAL.Entities
{
    public partial class UserPicture : EntityBase
    {
        /// <summary>
        /// The picture is kept as raw bytes in its own entity.
        /// </summary>
        public byte[] Picture { get; set; }
    }
}
