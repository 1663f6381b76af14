using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a register.
/// </summary>
public class RegisterModelCreate : IRegisterModel
{
    public int IdleTimeout { get; set; }

    public string MacAddress { get; set; }

    public string Name { get; set; }

    public int Number { get; set; }

    public decimal StartCash { get; set; }
}
