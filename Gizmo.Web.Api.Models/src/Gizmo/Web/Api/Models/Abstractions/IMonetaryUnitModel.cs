namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the monetary unit model and its create and update models share.
/// </summary>
public interface IMonetaryUnitModel
{
    int DisplayOrder { get; set; }

    bool IsDeleted { get; set; }

    string Name { get; set; }

    string Value { get; set; }
}
