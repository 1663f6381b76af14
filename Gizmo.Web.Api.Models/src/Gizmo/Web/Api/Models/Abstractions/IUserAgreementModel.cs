namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the user agreement model and its create and update models share.
/// </summary>
public interface IUserAgreementModel
{
    string Agreement { get; set; }

    int DisplayOrder { get; set; }

    bool IgnoreState { get; set; }

    bool IsEnabled { get; set; }

    bool IsRejectable { get; set; }

    string Name { get; set; }
}
