namespace Gizmo.DAL.Entities
{
    public partial class LogException : EntityBase
    {
        /// <summary>
        /// The exception is stored as opaque bytes, not as text.
        /// </summary>
        public byte[] ExceptionData { get; set; }
        public virtual Log Log { get; set; }
        /// <summary>
        /// Required, so an exception row cannot exist without its log entry.
        /// </summary>
        public int LogId { get; set; }
    }
}
