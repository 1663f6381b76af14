using SharedLib;

namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the operator model and its create and update models share.
/// </summary>
public interface IOperatorModel
{
    string Address { get; set; }

    DateTime? BirthDate { get; set; }

    string City { get; set; }

    string Country { get; set; }

    string Email { get; set; }

    string FirstName { get; set; }

    string Identification { get; set; }

    bool IsDeleted { get; set; }

    bool IsDisabled { get; set; }

    string LastName { get; set; }

    string MobilePhone { get; set; }

    string Phone { get; set; }

    string PostCode { get; set; }

    Sex Sex { get; set; }

    string SmartCardUid { get; set; }

    string Username { get; set; }
}
