namespace Gizmo.DAL.Entities
{
    public partial class SecurityProfilePolicy : EntityBase
    {
        /// <summary>
        /// SecurityProfileId ties this policy to its profile; Type is a plain int with no enum
        /// behind it.
        /// </summary>
        public int SecurityProfileId { get; set; }
        public int Type { get; set; }
    }
}
