using MessagePack;
using ProtoBuf;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Result of an update call.
/// </summary>
[MessagePackObject(true)]
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class UpdateResult
{
    public static UpdateResult Default => new UpdateResult();

    public int Id { get; set; }
}
