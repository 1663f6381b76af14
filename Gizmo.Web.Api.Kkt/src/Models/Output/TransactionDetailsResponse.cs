/*
 * Response model with the shared result as its sole member.
 */
using Gizmo.Web.Api.Kkt.Models.Output.Common;

namespace Gizmo.Web.Api.Kkt.Models.Output
{
	public sealed class TransactionDetailsResponse : IKkmResponse
	{
		public ResponseResult				Result			{ get; set; }
	}
}
