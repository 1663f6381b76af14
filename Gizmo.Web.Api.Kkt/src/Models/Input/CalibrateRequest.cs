/*
 * Request model holding a device filter, a timeout, a decimal tare weight and a sub-licensing key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input
{
	public sealed class CalibrateRequest : IKkmRequest
	{
		public CalibrateRequest(DeviceFilter filter)
		{
			DeviceFilter = filter;
		}

		/// <summary>
		/// Supplies a fresh default filter so DeviceFilter is still set when no filter is passed.
		/// </summary>
		public CalibrateRequest()
		{
			DeviceFilter = new DeviceFilter();
		}

		public DeviceFilter			DeviceFilter	{ get; }
		public int					Timeout			{ get; set; }
		public decimal				TareWeight		{ get; set; }
		public string				KeySubLicensing { get; set; }
	}
}
