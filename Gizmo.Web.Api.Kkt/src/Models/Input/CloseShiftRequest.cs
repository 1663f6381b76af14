/*
 * Request model with cashier name and VatIn strings, a print flag, a device identifier string, and
 * the device filter, timeout and sub-licensing key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input
{
	public sealed class CloseShiftRequest : IKkmRequest
	{
		/// <summary>
		/// Kept separately from DeviceFilter; this class does not link the two.
		/// </summary>
		public string				DeviceId		{ get; set; } = string.Empty;
		public bool					NoPrintCheck	{ get; set; }
		public string				CashierName		{ get; set; } = string.Empty;
		public string				CashierVatIn	{ get; set; } = string.Empty;

		public CloseShiftRequest(DeviceFilter filter)
		{
			DeviceFilter = filter;
		}

		public CloseShiftRequest()
		{
			DeviceFilter = new DeviceFilter();
		}

		public DeviceFilter			DeviceFilter	{ get; }
		public int					Timeout			{ get; set; }
		public string				KeySubLicensing { get; set; }
	}
}
