namespace Gizmo.Web.Api.Kkt.Models.Output
{
	/// <summary>
	/// The labelling system's log of one code check; the server's log fields are not read here.
	/// </summary>
	public sealed class RegisterCheckMarkingCodeValidationLog
	{
	}
}
