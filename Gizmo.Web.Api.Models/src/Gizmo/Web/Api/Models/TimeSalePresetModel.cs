using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A time sale preset as the web API returns it.
/// </summary>
public class TimeSalePresetModel : IWebApiModel
{
    public int DisplayOrder { get; set; }

    public int Id { get; set; }

    public string Value { get; set; }
}
