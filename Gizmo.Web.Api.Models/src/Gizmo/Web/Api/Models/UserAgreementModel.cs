using Gizmo.Web.Api.Models.Abstractions;
using MessagePack;
using ProtoBuf;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user agreement as the web API returns it.
/// </summary>
[MessagePackObject(true)]
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class UserAgreementModel : IWebApiModel
{
    public string Agreement { get; set; }

    public int DisplayOrder { get; set; }

    public int Id { get; set; }

    public bool IgnoreState { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsRejectable { get; set; }

    public string Name { get; set; }
}
