namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// Value is a string, not a number, so any arithmetic on it needs parsing first.
    /// </summary>
    public class MonetaryUnit
    {
        public int CreatedById { get; set; }

        public DateTime CreatedTime { get; set; }

        public int DisplayOrder { get; set; }

        public int Id { get; set; }

        public bool IsDeleted { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }
    }
}
