using Gizmo.Web.Api.Models.Abstractions;
using ProtoBuf;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a user agreement.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class UserAgreementModelCreate : IUserAgreementModel
{
    /// <summary>
    /// Implicit protobuf fields are numbered by member name, so renaming one can shift the others.
    /// </summary>
    public string Agreement { get; set; }

    public int DisplayOrder { get; set; }

    public bool IgnoreState { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsRejectable { get; set; }

    public string Name { get; set; }
}
