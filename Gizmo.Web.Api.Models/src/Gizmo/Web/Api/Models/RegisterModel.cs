using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A register as the web API returns it.
/// </summary>
public class RegisterModel : IWebApiModel
{
    public int Id { get; set; }

    public int IdleTimeout { get; set; }

    public bool? IsDeleted { get; set; }

    public string MacAddress { get; set; }

    public string Name { get; set; }

    public int Number { get; set; }

    public decimal StartCash { get; set; }
}
