namespace Gizmo.DAL.Entities
{
    public partial class UserShift : EntityBase
    {
        /// <summary>
        /// ExtraData is an opaque byte array.
        /// </summary>
        public byte[] ExtraData { get; set; }
        public int LoginPosId { get; set; }
        public int LoginUserId { get; set; }
    }
}
