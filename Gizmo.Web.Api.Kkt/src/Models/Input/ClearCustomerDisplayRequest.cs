/*
 * Request model holding only a device filter, a timeout and a sub-licensing key; a new default
 * filter is created when none is passed.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input
{
	public sealed class ClearCustomerDisplayRequest : IKkmRequest
	{
		public ClearCustomerDisplayRequest(DeviceFilter filter)
		{
			DeviceFilter = filter;
		}

		public ClearCustomerDisplayRequest()
		{
			DeviceFilter = new DeviceFilter();
		}

		public DeviceFilter			DeviceFilter	{ get; }
		public int					Timeout			{ get; set; }
		public string				KeySubLicensing { get; set; }
	}
}
