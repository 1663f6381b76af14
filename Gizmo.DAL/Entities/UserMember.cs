namespace Gizmo.DAL.Entities
{
    [ProtoBuf.ProtoInclude(100, typeof(UserGuest))]
    public partial class UserMember : User
    {
        /// <summary>
        /// Tag 100 of UserGuest is scoped to UserMember, so it does not clash with tag 100 on User.
        /// </summary>
        public DateTime? DisabledDate { get; set; }
        public decimal Discount { get; set; }
        public string Email { get; set; }
        public DateTime? EnableDate { get; set; }
        /// <summary>
        /// Each new instance gets a fresh Guid, including instances whose values are later
        /// overwritten when loaded.
        /// </summary>
        public Guid Guid { get; set; } = Guid.NewGuid();
        public string Identification { get; set; }
        public bool IsBlocked { get; set; }
        public bool IsPersonalInfoRequested { get; set; }
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Picture { get; set; }
        public DateTime SignupDate { get; set; }
        public string Surname { get; set; }
        /// <summary>
        /// UserId has no column of its own; writing it changes Id.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int UserId { get => Id; set => Id = value; }
    }
}
