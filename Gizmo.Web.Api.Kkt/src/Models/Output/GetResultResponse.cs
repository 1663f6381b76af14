/*
 * Generic wrapper nesting another IKkmResponse reference type as Data, which stays null until
 * assigned.
 */
using Gizmo.Web.Api.Kkt.Models.Output.Common;

namespace Gizmo.Web.Api.Kkt.Models.Output
{
	public sealed class GetResultResponse<TCommand> : IKkmResponse where TCommand : class, IKkmResponse
	{
		public ResponseResult				Result			{ get; set; }
		public TCommand						Data			{ get; set; }
	}
}
