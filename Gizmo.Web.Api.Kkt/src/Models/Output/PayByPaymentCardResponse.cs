/*
 * Response holding the shared result, a decimal amount, and slip text and identifier strings that
 * both start empty.
 */
using Gizmo.Web.Api.Kkt.Models.Output.Common;

namespace Gizmo.Web.Api.Kkt.Models.Output
{
	public sealed class PayByPaymentCardResponse : IKkmResponse
	{
		public ResponseResult				Result			{ get; set; }
		public decimal						Amount			{ get; set; }
		public string						Slip			{ get; set; } = string.Empty;
		public string						UniversalId		{ get; set; } = string.Empty;
	}
}
