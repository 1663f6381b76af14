namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// TotalExecutionSeconds is nullable, unlike the count and rating fields beside it.
    /// </summary>
    public class AppInfo
    {
        public int AppId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public int RatingsCount { get; set; }

        public int Rating { get; set; }

        public int TotalExecutions { get; set; }

        public decimal? TotalExecutionSeconds { get; set; }
    }
}
