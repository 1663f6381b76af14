namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// This name matches System.Attribute, so files that import both namespaces must qualify it.
    /// </summary>
    public class Attribute
    {
        public int CreatedById { get; set; }

        public DateTime CreatedTime { get; set; }

        public string FriendlyName { get; set; }

        public int Id { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public string Name { get; set; }
    }
}
