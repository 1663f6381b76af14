/*
 * Request model holding an identifier string, empty by default, alongside the device filter,
 * timeout and sub-licensing key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input
{
	public sealed class EmergencyReversalRequest : IKkmRequest
	{
		public string				UniversalId{ get; set; } = string.Empty;

		public EmergencyReversalRequest(DeviceFilter filter)
		{
			DeviceFilter = filter;
		}

		public EmergencyReversalRequest()
		{
			DeviceFilter = new DeviceFilter();
		}

		/// <summary>
		/// Assigned only in the constructors.
		/// </summary>
		public DeviceFilter			DeviceFilter	{ get; }
		public int					Timeout			{ get; set; }
		public string				KeySubLicensing { get; set; }
	}
}
