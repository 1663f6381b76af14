namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the product group model and its create and update models share.
/// </summary>
public interface IProductGroupModel
{
    int DisplayOrder { get; set; }

    string Name { get; set; }

    int SortOption { get; set; }
}
