namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// Every property is nullable, so a client can leave any of them unset.
    /// </summary>
    public class UserFilter
    {
        public int? UserGroupId { get; set; }

        public bool? IsDeleted { get; set; }

        public bool? IsDisabled { get; set; }
    }
}
