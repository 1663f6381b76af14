using MessagePack;
using ProtoBuf;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Result of a create call: the id of the new record.
/// </summary>
[MessagePackObject(true)]
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class CreateResult
{
    public static CreateResult Default => new CreateResult();

    public CreateResult()
    {
    }

    public CreateResult(CreateResultState state)
    {
        State = state;
    }

    public int Id { get; set; }

    public CreateResultState State { get; set; }

    public string Argument { get; set; }
}
