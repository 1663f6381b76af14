/*
 * Request model pairing a device filter, fixed at construction, with a timeout, an amount, a
 * sub-licensing key and an identifier.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input
{
	public sealed class AuthConfirmationByPaymentCardRequest : IKkmRequest
	{
		/// <summary>
		/// Starts empty, while KeySubLicensing stays null until set.
		/// </summary>
		public string				UniversalId	{ get; set; } = string.Empty;

		public AuthConfirmationByPaymentCardRequest(DeviceFilter filter)
		{
			DeviceFilter = filter;
		}

		public AuthConfirmationByPaymentCardRequest()
		{
			DeviceFilter = new DeviceFilter();
		}

		public DeviceFilter			DeviceFilter	{ get; }
		public int					Timeout			{ get; set; }
		public decimal				Amount			{ get; set; }
		public string				KeySubLicensing { get; set; }
	}
}
