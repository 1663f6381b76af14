namespace Gizmo.DAL.Entities
{
    public partial class UserCredential : EntityBase
    {
        /// <summary>
        /// Salt must be kept alongside the hash, because the hash cannot be checked without it.
        /// </summary>
        public byte[] Password { get; set; }
        public byte[] Salt { get; set; }
    }
}
