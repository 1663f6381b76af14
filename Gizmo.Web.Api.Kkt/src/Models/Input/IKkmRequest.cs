namespace Gizmo.Web.Api.Kkt.Models.Input;

/// <summary>
/// What every model request carries besides its own fields: the server-side wait and the
/// sub-licensing key.
/// </summary>
public interface IKkmRequest
{
    /// <summary>
    /// Seconds the server may wait for the command before it answers.
    /// </summary>
    int Timeout { get; set; }

    string? KeySubLicensing { get; set; }
}
