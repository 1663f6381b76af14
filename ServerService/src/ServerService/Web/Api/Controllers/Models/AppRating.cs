namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// Username is carried next to UserId, so readers get both from one row.
    /// </summary>
    public class AppRating
    {
        public DateTime Date { get; set; }

        public int UserId { get; set; }

        public string Username { get; set; }

        public int Value { get; set; }
    }
}
