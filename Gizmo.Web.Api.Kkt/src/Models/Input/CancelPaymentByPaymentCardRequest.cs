/*
 * Request model holding a device filter, a timeout, an amount, a sub-licensing key and an
 * identifier string.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input
{
	public sealed class CancelPaymentByPaymentCardRequest : IKkmRequest
	{
		public string				UniversalId	{ get; set; } = string.Empty;

		/// <summary>
		/// Keeps the passed filter reference unchanged.
		/// </summary>
		public CancelPaymentByPaymentCardRequest(DeviceFilter filter)
		{
			DeviceFilter = filter;
		}

		public CancelPaymentByPaymentCardRequest()
		{
			DeviceFilter = new DeviceFilter();
		}

		public DeviceFilter			DeviceFilter	{ get; }
		public int					Timeout			{ get; set; }
		public decimal				Amount			{ get; set; }
		public string				KeySubLicensing { get; set; }
	}
}
