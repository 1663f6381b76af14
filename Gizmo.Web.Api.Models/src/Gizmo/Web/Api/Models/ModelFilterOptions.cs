namespace Gizmo.Web.Api.Models;

/// <summary>
/// Holds only the Expand list, the same shape as OrdersFilter.Expand.
/// </summary>
public class ModelFilterOptions
{
    public IEnumerable<string> Expand { get; set; }
}
