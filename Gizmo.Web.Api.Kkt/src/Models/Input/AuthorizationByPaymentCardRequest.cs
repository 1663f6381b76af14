/*
 * Request model pairing a device filter with a timeout, an amount and a sub-licensing key; the
 * filter has no setter, so only the constructors choose it.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input
{
	public sealed class AuthorizationByPaymentCardRequest : IKkmRequest
	{
		public AuthorizationByPaymentCardRequest(DeviceFilter filter)
		{
			DeviceFilter = filter;
		}

		public AuthorizationByPaymentCardRequest()
		{
			DeviceFilter = new DeviceFilter();
		}

		public DeviceFilter			DeviceFilter	{ get; }
		public int					Timeout			{ get; set; }
		public decimal				Amount			{ get; set; }
		public string				KeySubLicensing { get; set; }
	}
}
