using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a register.
/// </summary>
public class RegisterModelUpdate : IModelIntIdentifier, IRegisterModel
{
    /// <summary>
    /// Id selects the register. The other members match the create model.
    /// </summary>
    public int Id { get; set; }

    public int IdleTimeout { get; set; }

    public string MacAddress { get; set; }

    public string Name { get; set; }

    public int Number { get; set; }

    public decimal StartCash { get; set; }
}
