/*
 * Request model with just the device filter, timeout and sub-licensing key; the filter is chosen
 * once by one of the two constructors.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input
{
	public sealed class GetCountersRequest : IKkmRequest
	{
		public GetCountersRequest(DeviceFilter filter)
		{
			DeviceFilter = filter;
		}

		public GetCountersRequest()
		{
			DeviceFilter = new DeviceFilter();
		}

		public DeviceFilter			DeviceFilter		{ get; }
		public int					Timeout				{ get; set; }
		public string				KeySubLicensing		{ get; set; }
	}
}
