namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// The values are implicitly 0 and 1, so reordering the members changes what numeric inputs
    /// mean.
    /// </summary>
    public enum AppInfoOrderBy
    {
        Rating,
        Use
    }
}
