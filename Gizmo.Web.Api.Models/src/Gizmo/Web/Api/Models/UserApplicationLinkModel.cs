using Gizmo.Web.Api.Models.Abstractions;
using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user application link as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserApplicationLinkModel : IWebApiModel
{
    public int ApplicationId { get; set; }

    public string Caption { get; set; }

    public string Description { get; set; }

    public int DisplayOrder { get; set; }

    public int Id { get; set; }

    public string Url { get; set; }
}
