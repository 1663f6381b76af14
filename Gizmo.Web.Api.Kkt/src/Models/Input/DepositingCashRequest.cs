/*
 * Request model carrying an amount together with cashier name and VatIn strings, plus the device
 * filter, timeout and sub-licensing key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input
{
	public sealed class DepositingCashRequest : IKkmRequest
	{
		/// <summary>
		/// Both cashier strings start empty rather than null.
		/// </summary>
		public string				CashierName		{ get; set; } = string.Empty;
		public string				CashierVatIn	{ get; set; } = string.Empty;

		public DepositingCashRequest(DeviceFilter filter)
		{
			DeviceFilter = filter;
		}

		public DepositingCashRequest()
		{
			DeviceFilter = new DeviceFilter();
		}

		public DeviceFilter			DeviceFilter	{ get; }
		public int					Timeout			{ get; set; }
		public decimal				Amount			{ get; set; }
		public string				KeySubLicensing { get; set; }
	}
}
