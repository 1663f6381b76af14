namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// It holds only Id and Title, for lists that need no other app fields.
    /// </summary>
    public class AppTitle
    {
        public int Id { get; set; }

        public string Title { get; set; }
    }
}
