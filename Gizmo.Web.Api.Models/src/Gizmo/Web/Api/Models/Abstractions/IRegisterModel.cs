namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the register model and its create and update models share.
/// </summary>
public interface IRegisterModel
{
    int IdleTimeout { get; set; }

    string MacAddress { get; set; }

    string Name { get; set; }

    int Number { get; set; }

    decimal StartCash { get; set; }
}
