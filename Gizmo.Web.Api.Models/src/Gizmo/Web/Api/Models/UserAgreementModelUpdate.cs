using Gizmo.Web.Api.Models.Abstractions;
using ProtoBuf;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a user agreement.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class UserAgreementModelUpdate : IModelIntIdentifier, IUserAgreementModel
{
    public string Agreement { get; set; }

    public int DisplayOrder { get; set; }

    /// <summary>
    /// In name order Id takes tag 3, so IgnoreState is tag 4 here but tag 3 in the create model.
    /// </summary>
    public int Id { get; set; }

    public bool IgnoreState { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsRejectable { get; set; }

    public string Name { get; set; }
}
