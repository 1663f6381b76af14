namespace Gizmo.DAL.Entities
{
    public partial class UserGroupHostDisallowed : EntityBase
    {
        /// <summary>
        /// HostGroup is left out of protobuf, so only HostGroupId travels.
        /// </summary>
        [ProtoBuf.ProtoIgnore]
        public virtual HostGroup HostGroup { get; set; }
        public int HostGroupId { get; set; }
        public bool IsDisallowed { get; set; }
        public int UserGroupId { get; set; }
    }
}
