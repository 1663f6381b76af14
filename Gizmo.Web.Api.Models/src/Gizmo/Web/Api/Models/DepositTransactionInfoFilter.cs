using ProtoBuf;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the deposit transaction info list.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class DepositTransactionInfoFilter
{
}
