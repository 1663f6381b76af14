using Gizmo.Web.Api.Kkt.Models.Output.Common;

namespace Gizmo.Web.Api.Kkt.Models.Output
{
	/// <summary>
	/// Carries the shared result and the number of the printed cash-out document.
	/// </summary>
	public sealed class PaymentCashResponse : IKkmResponse
	{
		public ResponseResult				Result			{ get; set; }
		public int							CheckNumber		{ get; set; }
	}
}
