namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// DeveloperId and PublisherId are nullable. Every other id here always carries a value, and 0
    /// is the default.
    /// </summary>
    public class App
    {
        public int AgeRating { get; set; }

        public int AgeRatingType { get; set; }

        public int AppCategoryId { get; set; }

        public int CreatedById { get; set; }

        public DateTime CreatedTime { get; set; }

        public int DefaultExecutableId { get; set; }

        public string Description { get; set; }

        public int? DeveloperId { get; set; }

        public Guid Guid { get; set; }

        public int Id { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public int Options { get; set; }

        public int? PublisherId { get; set; }

        public DateTime ReleaseDate { get; set; }

        public string Title { get; set; }

        public string Version { get; set; }
    }
}
