using MessagePack;
using ProtoBuf;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Serialized by MessagePack and protobuf-net. ImplicitFields.AllPublic numbers the fields
/// alphabetically.
/// </summary>
[MessagePackObject(true)]
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PaginationCursor
{
    public int Id { get; set; }

    public bool IsAsc { get; set; }

    public bool IsForward { get; set; }

    public string Name { get; set; }

    public string Value { get; set; }
}
