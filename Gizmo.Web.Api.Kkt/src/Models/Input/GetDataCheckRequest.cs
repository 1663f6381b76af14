/*
 * Request model adding two integers, FiscalNumber and NumberCopies, to the device filter, timeout
 * and sub-licensing key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input
{
	public sealed class GetDataCheckRequest : IKkmRequest
	{
		public GetDataCheckRequest(DeviceFilter filter)
		{
			DeviceFilter = filter;
		}

		public GetDataCheckRequest()
		{
			DeviceFilter = new DeviceFilter();
		}

		public DeviceFilter			DeviceFilter	{ get; }
		public int					Timeout			{ get; set; }
		/// <summary>
		/// Both default to zero when not set.
		/// </summary>
		public int					FiscalNumber	{ get; set; }
		public int					NumberCopies	{ get; set; }
		public string				KeySubLicensing { get; set; }
	}
}
