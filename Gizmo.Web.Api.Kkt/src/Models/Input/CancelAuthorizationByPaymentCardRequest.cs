/*
 * Request model with a device filter, a timeout, an amount, a sub-licensing key and an identifier
 * that defaults to an empty string.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input
{
	public sealed class CancelAuthorizationByPaymentCardRequest : IKkmRequest
	{
		public string				UniversalId	{ get; set; } = string.Empty;

		public CancelAuthorizationByPaymentCardRequest(DeviceFilter filter)
		{
			DeviceFilter = filter;
		}

		public CancelAuthorizationByPaymentCardRequest()
		{
			DeviceFilter = new DeviceFilter();
		}

		/// <summary>
		/// Get-only: set once by a constructor and never replaced afterwards.
		/// </summary>
		public DeviceFilter			DeviceFilter	{ get; }
		public int					Timeout			{ get; set; }
		public decimal				Amount			{ get; set; }
		public string				KeySubLicensing { get; set; }
	}
}
