namespace Gizmo.DAL.Entities
{
    public partial class News : EntityBase
    {
        public string BackgroundUrl { get; set; }
        /// <summary>
        /// Raw content bytes, separate from the URL fields.
        /// </summary>
        public byte[] Data { get; set; }
        /// <summary>
        /// Both dates may be null, which leaves an item without a start or end bound.
        /// </summary>
        public DateTime? EndDate { get; set; }
        public string MediaUrl { get; set; }
        /// <summary>
        /// This entity depends on a type from the web API models namespace.
        /// </summary>
        public global::Gizmo.Web.Api.Models.NewsOptions Options { get; set; }
        public DateTime? StartDate { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
    }
}
