using MessagePack;
using ProtoBuf;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Result of a delete call.
/// </summary>
[MessagePackObject(true)]
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class DeleteResult
{
    public static DeleteResult Default => new DeleteResult();
}
