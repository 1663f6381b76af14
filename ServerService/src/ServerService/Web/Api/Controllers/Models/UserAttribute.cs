namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// Each row holds one text Value for one user, tied to an attribute by AttributeId.
    /// </summary>
    public class UserAttribute
    {
        public int AttributeId { get; set; }

        public int CreatedById { get; set; }

        public DateTime CreatedTime { get; set; }

        public int Id { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public int UserId { get; set; }

        public string Value { get; set; }
    }
}
