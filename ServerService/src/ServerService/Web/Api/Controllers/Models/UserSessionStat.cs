namespace ServerService.Web.Api.Controllers.Models
{
    public class UserSessionStat
    {
        public int UserId { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// TotalSpan is a TimeSpan, unlike the numeric spans on UserSession.
        /// </summary>
        public TimeSpan TotalSpan { get; set; }
    }
}
