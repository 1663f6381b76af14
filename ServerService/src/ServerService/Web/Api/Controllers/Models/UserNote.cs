namespace ServerService.Web.Api.Controllers.Models
{
    public class UserNote
    {
        public int CreatedById { get; set; }

        public DateTime CreatedTime { get; set; }

        public int Id { get; set; }

        public bool IsDeleted { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public int Options { get; set; }

        /// <summary>
        /// The property is spelled Sevirity. Renaming it changes the member name that callers and
        /// serializers see.
        /// </summary>
        public global::SharedLib.NoteSeverity Sevirity { get; set; }

        public string Text { get; set; }

        public int UserId { get; set; }

        public int UserNoteOptions { get; set; }
    }
}
